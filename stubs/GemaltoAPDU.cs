// STAND-IN: this file stands in for a Gemalto (SafeNet IDPrime) smart card in a PC/SC reader and the APDU
// commands the processor sends it. The card is a small text file named by the environment variable
// GEMALTO_CARD_FILE, one 'key=value' a line:
//   serial=..., userPin=..., userPinTries=..., adminPin=..., adminPinTries=...
// No variable or no file: no card in the reader. Changes (tries, PINs) are written back to the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HSISO7816;
using HSWinSCard;

namespace HSWinSCard
{
    public enum SCardFunctionReturnCodes
    {
        SCARDFUNCTION_OK = 0,
        SCARDFUNCTION_INVALID_PARAMETER,
        SCARDFUNCTION_NO_SMARTCARD,
        SCARDFUNCTION_WRONG_PIN,
        SCARDFUNCTION_PIN_BLOCKED
    }
}

namespace HSISO7816
{
    public enum APDUPIN
    {
        GEMALTO_SECURITY_STORE_PIN_USER,
        GEMALTO_SECURITY_STORE_PIN_ADMIN
    }
}

namespace HSSCardISO7816
{
    public class GemaltoAPDU
    {
        /// <summary>
        /// Tries a PIN has when it is set or verified.
        /// </summary>
        public const int MaxPinTries = 3;

        private string _cardFile;

        public SCardFunctionReturnCodes GetSerialNumber(string reader, out string serialNumber)
        {
            Dictionary<string, string> card;
            SCardFunctionReturnCodes returnCode = readCard(reader, out card);
            serialNumber = card?.GetValueOrDefault("serial");
            return returnCode;
        }

        /// <summary>
        /// A wrong PIN takes one try; a right one restores them. retries is set to the tries left.
        /// </summary>
        public SCardFunctionReturnCodes VerifyPin(string reader, APDUPIN pin, string pinValue, ref int retries)
        {
            Dictionary<string, string> card;
            SCardFunctionReturnCodes returnCode = readCard(reader, out card);
            if (returnCode == SCardFunctionReturnCodes.SCARDFUNCTION_OK)
                returnCode = verify(card, (pin == APDUPIN.GEMALTO_SECURITY_STORE_PIN_ADMIN) ? "adminPin" : "userPin", pinValue, out retries);
            return returnCode;
        }

        public SCardFunctionReturnCodes ChangeAdminPin(string reader, string oldAdminPin, string newAdminPin)
        {
            return changeWithAdminPin(reader, oldAdminPin, "adminPin", newAdminPin);
        }

        /// <summary>
        /// Sets a new user PIN, with its tries restored, once the admin PIN is verified.
        /// </summary>
        public SCardFunctionReturnCodes UnblockUserPin(string reader, string adminPin, string newUserPin)
        {
            return changeWithAdminPin(reader, adminPin, "userPin", newUserPin);
        }

        private SCardFunctionReturnCodes changeWithAdminPin(string reader, string adminPin, string pinKey, string newPin)
        {
            Dictionary<string, string> card;
            int retries;
            SCardFunctionReturnCodes returnCode = readCard(reader, out card);
            if ((returnCode == SCardFunctionReturnCodes.SCARDFUNCTION_OK) &&
                ((returnCode = verify(card, "adminPin", adminPin, out retries)) == SCardFunctionReturnCodes.SCARDFUNCTION_OK))
            {
                card[pinKey] = newPin;
                card[pinKey + "Tries"] = MaxPinTries.ToString();
                writeCard(card);
            }
            return returnCode;
        }

        private SCardFunctionReturnCodes verify(Dictionary<string, string> card, string pinKey, string pinValue, out int retries)
        {
            retries = int.Parse(card.GetValueOrDefault(pinKey + "Tries", MaxPinTries.ToString()));
            if (retries <= 0)
                return SCardFunctionReturnCodes.SCARDFUNCTION_PIN_BLOCKED;

            bool match = card.GetValueOrDefault(pinKey) == pinValue;
            retries = match ? MaxPinTries : retries - 1;
            card[pinKey + "Tries"] = retries.ToString();
            writeCard(card);
            return match ? SCardFunctionReturnCodes.SCARDFUNCTION_OK : SCardFunctionReturnCodes.SCARDFUNCTION_WRONG_PIN;
        }

        private SCardFunctionReturnCodes readCard(string reader, out Dictionary<string, string> card)
        {
            card = null;
            if (string.IsNullOrWhiteSpace(reader))
                return SCardFunctionReturnCodes.SCARDFUNCTION_INVALID_PARAMETER;
            _cardFile = Environment.GetEnvironmentVariable("GEMALTO_CARD_FILE");
            if (string.IsNullOrEmpty(_cardFile) || !File.Exists(_cardFile))
                return SCardFunctionReturnCodes.SCARDFUNCTION_NO_SMARTCARD;
            card = File.ReadAllLines(_cardFile).Where(l => l.Contains('=')).Select(l => l.Split('=', 2))
                       .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
            return SCardFunctionReturnCodes.SCARDFUNCTION_OK;
        }

        private void writeCard(Dictionary<string, string> card)
        {
            File.WriteAllLines(_cardFile, card.Select(p => p.Key + "=" + p.Value));
        }
    }
}
