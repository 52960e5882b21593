/*
 * Drives the smart card processor plug-in from the command line. Main sets the plug-in up with the
 * module path from the first argument and takes the processor instance. It passes that instance to
 * OpenUserSession, whose token details and logged-in session then go to RunCommand together with
 * the command word and its remaining arguments. TearDownProcessor runs in a finally block once
 * setup has succeeded, whether or not the session or command worked. The exit code is 2 for too
 * few arguments, 0 when the final PKCS#11 result is CKR_OK, and 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GEMP11Proc;
using HSPKCS11Utils;
using HSPKCS11Wrapper;
using HSSCProc;
using HSUtils;
using HSSmartCardProcessor;

namespace PluginHost
{
    /// <summary>
    /// Does the host program's part: sets the plug-in up, opens a logged-in session on the first token,
    /// runs one command on the processor and tears the plug-in down.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed to standard error when fewer than three arguments are given and when RunCommand
        /// meets an unknown command word. The first three positions are fixed, and everything after
        /// the command goes to RunCommand as its own argument array.
        /// </summary>
        private const string Usage = "usage: PluginHost <P11LibraryPath> <userPin> <command> [args]\n" +
            "commands: serial | create <name> <exchange|signature> [bits] | list | import <name> <cert.der> | delete <name> [partial] | delete-all\n" +
            "          verify-pin <user|so> <pin> | change-pin <old> <new> | change-admin-pin <old> <new> | unblock <adminPin> <newUserPin>";

        public static int Main(string[] args)
        {
            // The library path, user PIN and command are all required. With fewer, nothing has
            // been set up yet, so returning here needs no teardown.
            if (args.Length < 3)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            SCardProcessorPluginFlags flags;
            // The plug-in receives its settings as a key/value map, and only the module path is
            // supplied, under the key P11LibraryPath. The returned flags are printed and not
            // otherwise used.
            CommonReturnCode setupResult = PluginHandler.SetupProcessor(new Dictionary<string, string> { { "P11LibraryPath", args[0] } }, out flags);
            Console.WriteLine($"SetupProcessor: {setupResult} ({flags})");
            // A failed setup exits with 1 before the try block, so TearDownProcessor only runs for
            // a plug-in that was set up.
            if (setupResult != CommonReturnCode.Success)
                return 1;

            PKCS11ReturnCode result;
            try
            {
                // Both arguments are passed as null, and the instance is cast to the concrete
                // processor type. If the cast throws, the finally block still tears the plug-in
                // down.
                var processor = (P11CSPKeyContainerGemaltoProcessor)PluginHandler.GetProcessorInstance(null, null);
                P11TokenDetails tokenDetails;
                uint session;

                // args[1] is the user PIN. The command runs only when the session opened and the
                // login succeeded; otherwise the open or login error becomes the printed result.
                result = OpenUserSession(processor, args[1], out tokenDetails, out session);
                if (result == PKCS11ReturnCode.CKR_OK)
                    result = RunCommand(processor, tokenDetails, session, args[2], args.Skip(3).ToArray());
                // The result is printed both by name and as eight hex digits, so a code the enum
                // does not define still shows its number. For example, 0x101 prints as
                // CKR_USER_NOT_LOGGED_IN (0x00000101).
                Console.WriteLine($"Result: {result} (0x{(uint)result:X8})");
            }
            finally
            {
                Console.WriteLine($"TearDownProcessor: {PluginHandler.TearDownProcessor()}");
            }
            return (result == PKCS11ReturnCode.CKR_OK) ? 0 : 1;
        }

        /// <summary>
        /// Token details of the first slot with a token, and a session opened through the processor's
        /// OnUpdateCryptokiSessionEvent and logged in as the user.
        /// </summary>
        public static PKCS11ReturnCode OpenUserSession(P11CSPKeyContainerProcessor processor, string userPin, out P11TokenDetails tokenDetails, out uint session)
        {
            PKCS11Wrapper wrapper = processor.PKCS11WrapperInstance;
            uint slotCount = 0;
            var slotInfo = new CK_SLOT_INFO();

            tokenDetails = null;
            session = 0;
            // The first call passes a null list, so the module only reports how many slots hold a
            // token. Passing true leaves slots without a token out of the count.
            PKCS11ReturnCode returnCode = wrapper.C_GetSlotList(true, null, ref slotCount);
            // When no token is present, a failing count call returns its own error. A successful
            // call that found nothing is reported as CKR_TOKEN_NOT_PRESENT.
            if (slotCount == 0)
                return (returnCode != PKCS11ReturnCode.CKR_OK) ? returnCode : PKCS11ReturnCode.CKR_TOKEN_NOT_PRESENT;
            uint[] slots = new uint[slotCount];
            // The second call fills the array. The || chain stops at the first failing call and
            // returns its code, leaving tokenDetails null. Only slots[0] is used, even when
            // several tokens are present.
            if (((returnCode = wrapper.C_GetSlotList(true, slots, ref slotCount)) != PKCS11ReturnCode.CKR_OK) ||
                ((returnCode = wrapper.C_GetSlotInfo(slots[0], ref slotInfo)) != PKCS11ReturnCode.CKR_OK))
                return returnCode;

            // The token details carry just the slot ID and slot info, and cardInfo stays null.
            tokenDetails = new P11TokenDetails { parentSlot = new P11SlotDetails { slotID = slots[0], slotInfo = slotInfo } };
            // The processor opens the session and writes its handle into session. If it fails,
            // that code is returned and no login is attempted.
            if ((returnCode = processor.OnUpdateCryptokiSessionEvent(wrapper, tokenDetails, ref session)) != PKCS11ReturnCode.CKR_OK)
                return returnCode;
            // Logs in as the user. This code is what Main sees, and on CKR_OK the session is ready
            // for RunCommand.
            return wrapper.C_Login(session, CK_USER_TYPE.CKU_USER, userPin, (uint)userPin.Length);
        }

        /// <summary>
        /// Maps the command word to one processor call, reading arguments by fixed position, where
        /// args[0] is the first argument after the command. An unknown word prints the usage and
        /// returns CKR_ARGUMENTS_BAD.
        /// </summary>
        public static PKCS11ReturnCode RunCommand(P11CSPKeyContainerProcessor processor, P11TokenDetails tokenDetails, uint session, string command, string[] args)
        {
            PKCS11Wrapper wrapper = processor.PKCS11WrapperInstance;
            PKCS11ReturnCode result;
            List<IP11CardContentEntry> containers = null;
            string text;
            // Starts at -1, so a printed -1 means OnVerifySmartCardPin left the value unchanged.
            int retries = -1;

            switch (command)
            {
                case "serial":
                    result = processor.OnGetSerialNumber(wrapper, tokenDetails, session, out text);
                    Console.WriteLine($"Serial number: {text}");
                    return result;
                case "create":
                    // Lists the existing key containers first and passes them to the creation
                    // call. Creation goes ahead whatever this search returns, with containers
                    // still null when nothing was added.
                    processor.OnSearchForAssociatedCardContentEntries(wrapper, tokenDetails, session, null, ListAll, ref containers);
                    // args[1] is the key use, and any word other than signature or exchange gives
                    // CSP_UNDEFINED. The size is the third argument, or 2048, cast straight to
                    // P11KeyPairSize. For example, "create k1 exchange 1024" gives
                    // CSP_KEY_EXCHANGE with the number 1024 as its size.
                    var keyDetails = new P11ContentEntryKeyDetails
                    {
                        keyPairType = (args[1] == "signature") ? P11KeyPairType.CSP_SIGNATURE : (args[1] == "exchange") ? P11KeyPairType.CSP_KEY_EXCHANGE : P11KeyPairType.CSP_UNDEFINED,
                        keyPairSize = (P11KeyPairSize)((args.Length > 2) ? int.Parse(args[2]) : 2048),
                        P11KeyType = CK_KEY_TYPE.CKK_RSA
                    };
                    uint publicKey, privateKey;
                    byte[] asn1PublicKey;
                    // The container name goes in as its ASCII bytes, the same association ID form
                    // that import and delete use.
                    result = processor.OnProcessCreateAssociatedKeyPair(wrapper, tokenDetails, session, Encoding.ASCII.GetBytes(args[0]), keyDetails, containers,
                                                                        out publicKey, out privateKey, out asn1PublicKey);
                    // A null asn1PublicKey prints as 0 bytes.
                    Console.WriteLine($"Public key handle: {publicKey}, private key handle: {privateKey}, ASN.1 public key: {asn1PublicKey?.Length ?? 0} bytes");
                    return result;
                case "list":
                    // Runs the same full search as create. A null list prints nothing, and the
                    // search code is what gets returned.
                    result = processor.OnSearchForAssociatedCardContentEntries(wrapper, tokenDetails, session, null, ListAll, ref containers);
                    foreach (IP11CardContentEntry container in containers ?? new List<IP11CardContentEntry>())
                        Console.WriteLine($"{processor.AssociationIDString(container.associationID)}: {container.contentFlags}");
                    return result;
                case "import":
                    // args[1] is a file path whose whole contents become the certificate bytes.
                    // The file is read before the processor is called, so a missing file throws
                    // instead of returning a code.
                    return processor.ImportX509Certificate(wrapper, tokenDetails, session, Encoding.ASCII.GetBytes(args[0]), File.ReadAllBytes(args[1]));
                case "delete":
                    // Only the exact word partial in the second position selects partial matching.
                    // Anything else, or nothing, deletes by the whole ID.
                    return processor.OnDeleteAssociatedCardContentByAssociationID(wrapper, tokenDetails, session, Encoding.ASCII.GetBytes(args[0]),
                                                                                   (args.Length > 1) && (args[1] == "partial"));
                case "delete-all":
                    return processor.OnDeleteAllAssociatedCardContentEntries(wrapper, tokenDetails, session);
                case "verify-pin":
                    // Only "so" selects the security officer; any other first argument verifies
                    // the user PIN.
                    result = processor.OnVerifySmartCardPin(wrapper, tokenDetails, session, (args[0] == "so") ? CK_USER_TYPE.CKU_SO : CK_USER_TYPE.CKU_USER, args[1], ref retries);
                    Console.WriteLine($"Tries left: {retries}");
                    return result;
                case "change-pin":
                    return processor.OnChangeUserPinNumber(wrapper, tokenDetails, session, args[0], args[1]);
                case "change-admin-pin":
                    return processor.OnChangeAdminPinNumber(wrapper, tokenDetails, session, args[0], args[1]);
                case "unblock":
                    return processor.OnUnblockUserPinNumber(wrapper, tokenDetails, session, args[0], args[1]);
                default:
                    Console.Error.WriteLine(Usage);
                    return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            }
        }

        /// <summary>
        /// Search flags used by create and list, which both pass a null association ID to cover
        /// every container.
        /// </summary>
        private const P11CONTENTSRCH ListAll = P11CONTENTSRCH.ID_LABEL_COMPLETE_SET | P11CONTENTSRCH.TOUCH_EVERY_CONTENT | P11CONTENTSRCH.COMPLETE_CONTENT_VERIFY;
    }
}
