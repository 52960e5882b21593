/*
 * Exercises the processor's PIN and serial-number calls against a card whose state lives in a
 * key=value text file named by GEMALTO_CARD_FILE. The constructor writes a fresh card with three
 * tries on both PINs, points the variable at it and sets up the plug-in, so every test starts from
 * the same card. The card code writes the tries back to the file after each check, so the order of
 * calls inside a test decides the results.
 */
using System;
using System.IO;
using HSPKCS11Wrapper;
using HSSCardISO7816;
using Xunit;

namespace Security.Tests
{
    public class CardTests : TokenTestBase
    {
        private readonly string _cardFile;

        public CardTests()
        {
            _cardFile = Path.Combine(Folder, "card.txt");
            // The card starts with user PIN 0000, admin PIN 123456 and three tries on each; the
            // card code reads these keys by name, and a missing Tries key counts as full tries.
            File.WriteAllText(_cardFile, "serial=GEM0042\nuserPin=0000\nuserPinTries=3\nadminPin=123456\nadminPinTries=3\n");
            // The card code reads this variable afresh on every call, so deleting the file later
            // in a test is enough to make the card absent.
            Environment.SetEnvironmentVariable("GEMALTO_CARD_FILE", _cardFile);
            SetUpPlugin();
        }

        /// <summary>
        /// retries is passed by ref, so it is zeroed first; afterwards it holds the tries left,
        /// which the tests compare with the count they expect.
        /// </summary>
        private PKCS11ReturnCode Verify(CK_USER_TYPE userType, string pin, out int retries)
        {
            retries = 0;
            return Processor.OnVerifySmartCardPin(Wrapper, TokenDetails, Session, userType, pin, ref retries);
        }

        [Fact]
        public void SerialNumberIsTheCards()
        {
            string serial;
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Processor.OnGetSerialNumber(Wrapper, TokenDetails, Session, out serial));
            Assert.Equal("GEM0042", serial);
        }

        [Fact]
        public void WrongPinsCountDownToBlockedAndUnblockRestoresTheTries()
        {
            int retries;
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Verify(CK_USER_TYPE.CKU_USER, "0000", out retries));
            // With three tries the card counts down 2, 1, 0, and after each miss the tries left
            // must equal left.
            for (int left = GemaltoAPDU.MaxPinTries - 1; left >= 0; left--)
            {
                Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, Verify(CK_USER_TYPE.CKU_USER, "9999", out retries));
                Assert.Equal(left, retries);
            }
            // With no tries left even the right PIN is refused as locked, because the card checks
            // the count before it compares the PIN.
            Assert.Equal(PKCS11ReturnCode.CKR_PIN_LOCKED, Verify(CK_USER_TYPE.CKU_USER, "0000", out retries));

            // A wrong admin PIN is refused and costs an admin try; the right one sets 4321 and
            // restores three user tries, which the next miss shows as two left.
            Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, Processor.OnUnblockUserPinNumber(Wrapper, TokenDetails, Session, "111111", "4321"));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Processor.OnUnblockUserPinNumber(Wrapper, TokenDetails, Session, "123456", "4321"));
            Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, Verify(CK_USER_TYPE.CKU_USER, "0000", out retries));
            Assert.Equal(GemaltoAPDU.MaxPinTries - 1, retries);
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Verify(CK_USER_TYPE.CKU_USER, "4321", out retries));
            Assert.Equal(GemaltoAPDU.MaxPinTries, retries);
        }

        [Fact]
        public void ChangeAdminPinNeedsTheOldOne()
        {
            int retries;
            // The wrong old PIN costs one admin try; the right verify that follows restores the
            // admin tries to three before the change.
            Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, Processor.OnChangeAdminPinNumber(Wrapper, TokenDetails, Session, "000000", "654321"));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Verify(CK_USER_TYPE.CKU_SO, "123456", out retries));

            Assert.Equal(PKCS11ReturnCode.CKR_OK, Processor.OnChangeAdminPinNumber(Wrapper, TokenDetails, Session, "123456", "654321"));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Verify(CK_USER_TYPE.CKU_SO, "654321", out retries));
            Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, Verify(CK_USER_TYPE.CKU_SO, "123456", out retries));
        }

        [Fact]
        public void ChangeUserPinChangesTheTokensLoginPin()
        {
            // The user PIN is changed on the token itself, so only the new PIN logs in afterwards.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Processor.OnChangeUserPinNumber(Wrapper, TokenDetails, Session, UserPin, "5678"));
            // Session is passed by ref, so the event may hand back another session, and the logins
            // below use it.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Processor.OnUpdateCryptokiSessionEvent(Wrapper, TokenDetails, ref Session));

            Assert.Equal(PKCS11ReturnCode.CKR_PIN_INCORRECT, Wrapper.C_Login(Session, CK_USER_TYPE.CKU_USER, UserPin, (uint)UserPin.Length));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Wrapper.C_Login(Session, CK_USER_TYPE.CKU_USER, "5678", 4));
        }

        [Fact]
        public void NoCardAndEmptyPinsAreRefused()
        {
            int retries;
            string serial;
            // Empty PINs are refused as bad arguments even though the card file is present.
            Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD, Verify(CK_USER_TYPE.CKU_USER, "", out retries));
            Assert.Equal(PKCS11ReturnCode.CKR_ARGUMENTS_BAD, Processor.OnUnblockUserPinNumber(Wrapper, TokenDetails, Session, "123456", ""));

            // Deleting the file takes the card out of the reader; each card call after this
            // reports the token as not present.
            File.Delete(_cardFile);
            Assert.Equal(PKCS11ReturnCode.CKR_TOKEN_NOT_PRESENT, Processor.OnGetSerialNumber(Wrapper, TokenDetails, Session, out serial));
            Assert.Equal(PKCS11ReturnCode.CKR_TOKEN_NOT_PRESENT, Verify(CK_USER_TYPE.CKU_USER, "0000", out retries));
            Assert.Equal(PKCS11ReturnCode.CKR_TOKEN_NOT_PRESENT, Processor.OnChangeAdminPinNumber(Wrapper, TokenDetails, Session, "123456", "654321"));
        }
    }
}
