/*
 * Builds and manages key containers on a PKCS#11 token for one card family. It creates attribute
 * templates for a CKO_DATA container object, an RSA key pair and an X.509 certificate, and derives
 * the identifiers that link them. Creating a key pair runs a fixed chain: space check, hashed
 * association reference, key generation, encoded entry ID, then the container object. The first
 * non-OK code stops the chain. Search and delete enumerate only CKO_DATA objects through a
 * callback that keeps one entry per association ID. PIN verification, admin PIN change, unblocking
 * and serial-number reads send APDUs to the reader named by the slot description. User PIN change
 * uses C_SetPIN instead. Most methods turn exceptions into a logged PKCS11ReturnCode rather than
 * throwing.
 */
#region Using Directives

using System;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using HSWinSCard;
using HSPKCS11Wrapper;
using SmartCardInfo;
using HSUtils;
using HSPKCS11Utils;
using HSSCProc;
using HSISO7816;
using HSSCardISO7816;

using NLog;
#endregion

namespace GEMP11Proc
{
    /// <summary>
    /// Card Content Processor Implementation for Gemalto PKCS#11 Middleware
    /// </summary>
    public class P11CSPKeyContainerGemaltoProcessor : P11CSPKeyContainerProcessor
    {
        /// <summary>
        /// Maximum number of Key Containers supported by the Gemalto SafeNet IDPrime Common Criteria card combination.
        /// </summary>
        protected static int MAX_GEMALTO_KEYCONT = 4;
        /// <summary>
        /// Random source read only by GenerateAssociationID, where it fills the padding bytes
        /// placed in front of the SHA-1 hash. One instance per processor serves every call on that
        /// processor.
        /// </summary>
        private readonly Random _random;

        //
        // Public Methods. Overrides
        //

        /// <summary>
        /// Public constructor
        /// </summary>
        public P11CSPKeyContainerGemaltoProcessor()
        {
            // One generator is created per processor and reused, so consecutive association
            // references on the same instance draw successive values from one sequence rather than
            // reseeding on each call.
            _random = new Random();
            // Re-establish the Cryptoki session by restarting the module and opening a new session.
            this.OnUpdateCryptokiSessionEvent = delegate (PKCS11Wrapper w, P11TokenDetails td, ref uint s)
            {
                // Starts as CKR_OK and is overwritten by each step that matters. When the reopen
                // succeeds, the delegate therefore reports CKR_OK, even if closing sessions or
                // finalising logged a warning.
                PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

                try
                {
                    // Both arguments are required: every Cryptoki call goes through w, and the
                    // slot ID used to close and reopen sessions comes from td.parentSlot.
                    if ((w == null) || (td == null))
                        throw new PKCS11Exception("One or more calling arguments is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                    // A failure to close sessions only logs a warning and the restart carries on.
                    // Whether the refresh succeeds is decided by C_Initialize and C_OpenSession
                    // further down.
                    if ((returnCode = w.C_CloseAllSessions(td.parentSlot.slotID)) != PKCS11ReturnCode.CKR_OK)
                        LogManager.GetCurrentClassLogger()?.Warn(new PKCS11Exception("C_CloseAllSessions failed.", returnCode).Message);
                    // C_Finalize comes after closing the sessions, because PKCS#11 permits no call
                    // other than C_Initialize once the library is finalised. Like the close, a
                    // failure here is logged and does not stop the restart.
                    if ((returnCode = w.C_Finalize(IntPtr.Zero)) != PKCS11ReturnCode.CKR_OK)
                        LogManager.GetCurrentClassLogger()?.Warn(new PKCS11Exception("C_Finalize failed.", returnCode).Message);

                    // Unlike the two calls above, a failed re-initialise is fatal. It is thrown,
                    // and its code becomes the delegate's return value, so no new session is
                    // opened.
                    returnCode = w.C_Initialize(null);
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("C_Initalize failed", returnCode);

                    // Clearing s drops the handle that C_CloseAllSessions just invalidated, so the
                    // caller's ref variable no longer holds it. If C_Initialize failed, this line
                    // is never reached and s keeps its previous value.
                    s = 0;
                    // No application pointer or notify callback is registered. The flags argument
                    // is taken directly from the slot's slotInfo.flags, and a new handle is
                    // written back through s on success.
                    returnCode = w.C_OpenSession(td.parentSlot.slotID, td.parentSlot.slotInfo.flags, IntPtr.Zero, null, ref s);
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("C_OpenSession failed", returnCode);
                }
                catch (Exception ex)
                {
                    string exceptionMess;

                    // This compares the exact type, so only a PKCS11Exception itself keeps its
                    // code. Any other exception, including a type derived from PKCS11Exception,
                    // becomes CKR_GENERAL_ERROR. Every catch block in this class uses the same
                    // mapping.
                    if (ex.GetType() == typeof(PKCS11Exception))
                    {
                        returnCode = ((PKCS11Exception)ex).returnCode;
                        exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                    }
                    else
                    {
                        returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                        exceptionMess = "Exception Occurred - " + ex.Message + ".";
                    }

                    // The error is logged and swallowed. The code that raised the event learns of
                    // the failure only through the returned PKCS11ReturnCode.
                    LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
                }
                return returnCode;
            };
        }
        /// <summary>
        /// Retrieve formatted association ID as string.
        /// </summary>
        /// <param name="associationID">Association ID</param>
        /// <returns>Formatted description</returns>
        public override string AssociationIDString(byte[] associationID)
        {
            // Produces a printable label for association IDs, which the delete methods use in
            // their warning messages. Every path assigns description, so the initial value is
            // never what gets returned.
            string description = "Unkown";

            try
            {
                // ReSharper disable once ConditionIsAlwaysTrueOrFalse
                if ((associationID != null) && (associationID.Length == 0))
                    throw new Exception("invalid argument");
                // Encoding.ASCII does not throw on bytes above 0x7F; it substitutes '?' for them.
                // Binary IDs therefore come back as text with question marks, not as hex. Only
                // empty input reaches the hex branch.
                description = Encoding.ASCII.GetString(associationID);
            }
            catch (Exception)
            {
                // Only an empty array gets here with associationID non-null. ASCII decoding of a
                // non-null array does not throw, so ByteArrayToHexString is only ever handed an
                // empty array.
                if (associationID != null)
                    description = ConversionUtilities.ByteArrayToHexString(associationID);
                else
                    description = "Indeterminable";
            }
            return description;
        }
        /// <summary>
        /// Initialise Card Content Processor. This processor only needs the default SafeNet PKCS#11 CSP processing.
        /// 
        /// </summary>
        /// <param name="initArguments">arguments for serialised initialisation</param>
        /// <returns>operation result</returns>
        public override CommonReturnCode InitializeProcessor(Dictionary<string, string> initArguments)
        {
            // Base initialisation must run first, because the event handler is attached to
            // base.PKCS11WrapperInstance.
            CommonReturnCode result;

            result = base.InitializeProcessor(initArguments);
            // The handler is subscribed only when the base returns Ok. Otherwise the base code is
            // returned unchanged with nothing attached. Each successful call adds one more
            // subscription, and all of them set the same Ignore flag.
            if (result == CommonReturnCode.Ok)
            {
                // Need to handle the OnCryptokiIsAlreadyInitialized event so as to prevent SafeNet 
                // Crypto Store PKCS#11 module from Finalising.
                base.PKCS11WrapperInstance.OnCryptokiAlreadyInitialized += OnCryptokiAlreadyInitialized;
            }
            return result;
        }

        /// <summary>
        /// Required in order to ensure that the exception CKR_CRYPTOKI_ALREADY_INITIALIZED does not finalise the
        /// SafeNet Crypto Store PKCS#11 Module due to SKM (Calais) at present not refereeing of the module is definatly
        /// initialised  when considering the whole system.
        /// 
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnCryptokiAlreadyInitialized(object sender, OnCryptokiAlreadyInitializedArgs e)
        {
            // The flag is set whatever sender raised the event. A null args object is tolerated
            // silently, so the already-initialised condition is then handled however the wrapper's
            // default behaviour dictates.
            if (e != null)
                e.Ignore = true;
        }
        /// <summary>
        /// Retrieve the active applet name and version of the connected card.
        /// 
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the SmartCard-HSM card details</param>
        /// <param name="outAppletInfo">reference to applet info object</param>
        /// <returns>operation result</returns>
        public override PKCS11ReturnCode OnGetActiveApplet(PKCS11Wrapper wrapper,
                                                           P11TokenDetails tokenDetails,
                                                           out IAppletInfo outAppletInfo)
        {
            // Applet selection is not offered for this card. The out value is always null, and
            // callers receive the private vendor code FUNCTION_NOT_SUPPORTED, not
            // CKR_FUNCTION_NOT_SUPPORTED.
            outAppletInfo = null;
            return PK11GEMReturnCodes.FUNCTION_NOT_SUPPORTED;
        }

        /// <summary>
        /// Set the active applet name and version of the connected card.
        /// 
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the SmartCard-HSM card details</param>
        /// <param name="AppletInfo">Applet Info Object</param>
        /// <returns>operation result</returns>
        public override PKCS11ReturnCode OnSetActiveApplet(PKCS11Wrapper wrapper, 
                                                           P11TokenDetails tokenDetails,
                                                           IAppletInfo AppletInfo)
        {
            // Same answer as OnGetActiveApplet: the AppletInfo argument is never read, and the
            // card state is left untouched.
            return PK11GEMReturnCodes.FUNCTION_NOT_SUPPORTED;
        }

        /// <summary>
        /// Retrieve the Smart Card Serial Number.
        /// Note: Serial Number of card is invaluable in the Windows LSA (Local Security Authority) logon process.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="outSerialNo">Out variable</param>
        /// <returns>operation result</returns>
        public override PKCS11ReturnCode OnGetSerialNumber(PKCS11Wrapper wrapper,
                                                     P11TokenDetails tokenDetails,
                                                     uint session,
                                                     out string outSerialNo)
        {
            // The serial number comes straight from the card through an APDU exchange with the
            // reader. The wrapper and session are validated, but neither is used for the read
            // itself.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            outSerialNo = null;
            try
            {
                // The APDU helper is created inside the try block, so a failure in its constructor
                // is also converted to CKR_GENERAL_ERROR rather than escaping.
                var apduInst = new GemaltoAPDU();

                // Validate arguments
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (session == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                // The slot description doubles as the reader name for the APDU exchange, so it
                // must be non-blank. If parentSlot is null, the ?. turns that into a blank value
                // and CKR_ARGUMENTS_BAD instead of a NullReferenceException.
                if ((tokenDetails == null) || (string.IsNullOrWhiteSpace(tokenDetails.parentSlot?.slotInfo.slotDescription)))
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                // Get Serial No
                SCardFunctionReturnCodes rc;
                // PKCS#11 slot descriptions are fixed-length and padded with blanks, so trailing
                // spaces must be removed before the string can match a reader name.
                string readerName = tokenDetails?.parentSlot?.slotInfo.slotDescription.Trim();

                // The smart-card status is translated into a PKCS#11 code by
                // SCardReturnCodeToPKCS11ReturnCode. Callers should read outSerialNo only when the
                // method returns CKR_OK.
                if ((rc = apduInst.GetSerialNumber(readerName, out outSerialNo)) != SCardFunctionReturnCodes.SCARDFUNCTION_OK)
                {
                    throw new PKCS11Exception("ISO7816 Gemalto get Serial Number failed", SCardReturnCodeToPKCS11ReturnCode(rc));
                }
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }

            return returnCode;
        }
        /// <summary>
        /// Factory function for Card Content Entry Key Pair Object.
        /// The constructor persists 2 keys and possibly 1 x509 certificate in the smart card,
        /// these objects are linked via the association id.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="associationID">association ID</param>
        /// <param name="keyPairDetails">Key Pair Details Arguments</param>
        /// <param name="existingKeyContainers">a list of existing key containers, can be null if no existing key containers are declared.</param>
        /// <param name="outPublicKeyHandle">output - key handle of Key 1</param>
        /// <param name="outPrivateKeyHandle">output - key handle of Key 2</param>
        /// <returns>operation result</returns>
        public override PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper,
                                                                         P11TokenDetails tokenDetails,
                                                                         uint session,
                                                                         byte[] associationID,
                                                                         P11ContentEntryKeyDetails keyPairDetails,
                                                                         List<IP11CardContentEntry> existingKeyContainers,
                                                                         out uint outPublicKeyHandle,
                                                                         out uint outPrivateKeyHandle)
        {
            // This overload runs the same creation chain as the one below but drops the DER public
            // key that key generation exports. Each step feeds its output to the next, and the
            // first non-OK code aborts the rest. This method does not itself remove objects that
            // earlier steps created when a later step fails.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            uint aPublicKeyHandle = 0;
            uint aPrivateKeyHandle = 0;
            byte[] associationReference = null;
            byte[] asnPubKey = null;
            byte[] containerEntryID = null;

            // Both handles are zeroed here and again in the catch. Locals are copied out only
            // after every step has succeeded, so a caller never receives handles from a partly
            // completed creation.
            outPublicKeyHandle = 0;
            outPrivateKeyHandle = 0;
            try
            {
                // Validate arguments
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (session == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                // Only null is rejected. An empty ID still hashes to a 20-byte reference, since
                // GenerateAssociationID pads the 8 time bytes up to 32.
                if (associationID == null)
                    throw new PKCS11Exception("The AssociationID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // Check available space
                returnCode = AppletHasSpaceAvailable(wrapper, tokenDetails, existingKeyContainers);
                // Space is checked before anything is written to the token, so a full card fails
                // before keys are generated.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("appletHasSpaceAvailable failed", returnCode);

                // Generate an hashed association ID
                returnCode = GenerateAssociationID(associationID, out associationReference);
                // The hashed reference, not the caller's ID, links the key pair and entry ID. It
                // mixes in the clock and random padding, so two creations with the same
                // association ID produce different references.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("GeneratedAssociationID failed", returnCode);
                // Create RSA Key Pair, wrap them with container and export public key
                returnCode = CreateRSAKeyPairAndAssociateWithContentEntry(wrapper, tokenDetails, session, keyPairDetails, associationReference, out aPublicKeyHandle, out aPrivateKeyHandle, out asnPubKey);
                // Key generation receives the reference as the link value for both keys. asnPubKey
                // is filled here, but this overload never passes it out.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("CreateRSAKeyPairAndAssociateWithKeyContainer failed.", returnCode);
                // Generate Container ID
                returnCode = GenerateKeyContainerEntryID(keyPairDetails, associationReference, out containerEntryID);
                // The entry ID wraps the 20-byte reference into a 25-byte value: tag, length,
                // reference, two fixed bytes, and a key-type byte.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("GenerateKeyContainerEntryID failed", returnCode);
                // Create P11 Key Container Entry Object
                returnCode = CreateCyptoKeyContainer(wrapper, tokenDetails, session, associationID, keyPairDetails, containerEntryID, existingKeyContainers, out associationReference);
                // The container step receives both the caller's original association ID and the
                // encoded entry ID. Its out parameter reuses the associationReference variable.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("CreateCyptoKeyContainer failed.", returnCode);

                // These are the only places the out handles receive non-zero values, and they run
                // only after all five steps return CKR_OK.
                outPublicKeyHandle = aPublicKeyHandle;
                outPrivateKeyHandle = aPrivateKeyHandle;
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                outPublicKeyHandle = 0;
                outPrivateKeyHandle = 0;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }

            return returnCode;
        }
        /// <summary>
        /// Factory function for Card Content Entry Key Pair Object.
        /// The constructor persists 2 keys and possibly 1 x509 certificate in the smart card,
        /// these objects are linked via the association id.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="associationID">association ID</param>
        /// <param name="keyPairDetails">Key Pair Details Arguments</param>
        /// <param name="existingKeyContainers">a list of existing key containers, can be null if no existing key containers are declared.</param>
        /// <param name="outPublicKeyHandle">output - key handle of Key 1</param>
        /// <param name="outPrivateKeyHandle">output - key handle of Key 2</param>
        /// <param name="outASN1PublicKey">Out parameter for ANS.1 public key bytes. If keyPairDetails's keyPairType = "2" (signature) the ASN.1 public key is send back via this argument.</param>
        /// <returns>operation result</returns>
        public override PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper,
                                                                         P11TokenDetails tokenDetails,
                                                                         uint session,
                                                                         byte[] associationID,
                                                                         P11ContentEntryKeyDetails keyPairDetails,
                                                                         List<IP11CardContentEntry> existingKeyContainers,
                                                                         out uint outPublicKeyHandle,
                                                                         out uint outPrivateKeyHandle,
                                                                         out byte[] outASN1PublicKey)
        {
            // Same five-step chain as the overload above. The addition is that the DER public key
            // exported during key generation is passed out on success.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            uint aPublicKeyHandle = 0;
            uint aPrivateKeyHandle = 0;
            byte[] associationReference = null;
            byte[] asnPubKey = null;
            byte[] containerEntryID = null;

            outPublicKeyHandle = 0;
            outPrivateKeyHandle = 0;
            // The exported key is cleared with the handles at entry and again in the catch, so a
            // failed call never leaks a key from a partial run.
            outASN1PublicKey = null;
            try
            {
                // Validate arguments
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (session == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                if (associationID == null)
                    throw new PKCS11Exception("The Association ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // Check available space
                returnCode = AppletHasSpaceAvailable(wrapper, tokenDetails, existingKeyContainers);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("appletHasSpaceAvailable failed", returnCode);

                // Generate an hashed association ID
                returnCode = GenerateAssociationID(associationID, out associationReference);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("GeneratedAssociationID failed", returnCode);

                // Create RSA Key Pair, wrap them with container and export public key
                returnCode = CreateRSAKeyPairAndAssociateWithContentEntry(wrapper, tokenDetails, session, keyPairDetails, associationReference, out aPublicKeyHandle, out aPrivateKeyHandle, out asnPubKey);
                // asnPubKey is the only output of key generation that this overload keeps besides
                // the handles; it is returned through outASN1PublicKey.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("CreateRSAKeyPairAndAssociateWithKeyContainer failed.", returnCode);

                // Generate Container ID
                returnCode = GenerateKeyContainerEntryID(keyPairDetails, associationReference, out containerEntryID);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("GenerateKeyContainerEntryID failed", returnCode);

                // Create P11 Key Container Entry Object
                returnCode = CreateCyptoKeyContainer(wrapper, tokenDetails, session, associationID, keyPairDetails, containerEntryID, existingKeyContainers, out associationReference);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("CreateCyptoKeyContainer failed.", returnCode);

                outPublicKeyHandle = aPublicKeyHandle;
                outPrivateKeyHandle = aPrivateKeyHandle;
                // All three outputs are assigned together, after the container object has been
                // created, so callers see either a complete result or zeros and null.
                outASN1PublicKey = asnPubKey;
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                outPublicKeyHandle = 0;
                outPrivateKeyHandle = 0;
                outASN1PublicKey = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }

            return returnCode;
        }
        /// <summary>
        /// Obtain the association reference of a P11 Key Container.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="associationID">Association ID</param>
        /// <param name="keyContainer">Key container being queried</param>
        /// <param name="outAssociationReference">association reference</param>
        /// <returns>operation result</returns>
        public override PKCS11ReturnCode GetAssociationReference(PKCS11Wrapper wrapper,
                                                                 P11TokenDetails tokenDetails,
                                                                 uint session,
                                                                 byte[] associationID,
                                                                 IP11CardContentEntry keyContainer,
                                                                 out byte[] outAssociationReference)
        {
            // Returns the container's stored associationReference after sanity checks. The
            // wrapper, tokenDetails, session and associationID arguments are not consulted.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            outAssociationReference = null;
            try
            {
                if (keyContainer == null)
                    throw new PKCS11Exception("P11 Key Container argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (keyContainer.associationReference == null)
                    throw new PKCS11Exception("P11 Key Container object has no association reference", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                // At least 6 bytes are required. This is the same minimum
                // GetAssociationReferenceForContentEntryObject applies to a raw CKA_VALUE before
                // stripping its 5 framing bytes.
                if (keyContainer.associationReference.Length <= 5)
                    throw new PKCS11Exception("P11 Key Container object association reference is of an invalid size", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                // The array reference is handed over without copying, so the caller and the
                // container share one array and a change by either is seen by both.
                outAssociationReference = keyContainer.associationReference;
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                outAssociationReference = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }

            return returnCode;
        }
        /// <summary>
        /// Called before association ID is hashed. Allows filtering
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="associationID">Association ID associated with public object being processed</param>
        /// <returns></returns>
        public override PKCS11ReturnCode OnFilterAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, byte[] associationID)
        {
            // Decodes the ID as ASCII and compares it case-insensitively against two reserved
            // container names. A match returns ASSOCIATIONID_SKIPPED, any other ID returns CKR_OK,
            // and null gives CKR_ARGUMENTS_BAD.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            string assocText = string.Empty;
            try
            {
                if (associationID == null)
                    throw new PKCS11Exception("Association ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                assocText = Encoding.ASCII.GetString(associationID);
                // The whole string must match. For example, "temp" and "TEMP" are skipped, but
                // "Temp1" or "temp " with a trailing space pass through as ordinary IDs.
                if (assocText.ToUpper() == "DEFAULT KEY CONTAINER")
                {
                    LogManager.GetCurrentClassLogger()?.Debug("Encountered 'Default Key Container'. This will be skipped.");
                    returnCode = PK11GEMReturnCodes.ASSOCIATIONID_SKIPPED;
                }
                else if (assocText.ToUpper() == "TEMP")
                {
                    LogManager.GetCurrentClassLogger()?.Debug("Encountered 'Temp'. This will be skipped.");
                    // SafeNet PKCS#11 Module has special functionality for this error code. Do not use this outside the scope of this function
                    returnCode = PK11GEMReturnCodes.ASSOCIATIONID_SKIPPED;
                }
            }
            catch (Exception ex)
            {
                string exceptionMess = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }
        /// <summary>
        /// Obtain the association reference of the P11 Key Container object of the on.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="associationID">Association ID</param>
        /// <param name="objCont">Key container object instance</param>
        /// <param name="outAssociationReference">Out variable for association reference/out variable for association reference</param>
        /// <returns></returns>
        public override PKCS11ReturnCode GetAssociationReferenceForContentEntryObject(PKCS11Wrapper wrapper,
                                                                                      P11TokenDetails tokenDetails,
                                                                                      uint session,
                                                                                      byte[] associationID,
                                                                                      ref PKCS11ObjectContainer objCont,
                                                                                      out byte[] outAssociationReference)
        {
            // Recovers the association reference from the container object's CKA_VALUE. It strips
            // the framing that GenerateKeyContainerEntryID builds, so the result can be compared
            // with key CKA_IDs in OnFindAssocObject.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            CK_ATTRIBUTE? ckAttrib = null;
            byte[] tmpAssocRef = null;

            outAssociationReference = null;
            try
            {
                // If CKA_VALUE is missing, the object is rejected as not being a container of this
                // layout, and the finder's code is returned.
                returnCode = objCont.findAttribute(CK_ATTRIBUTE_TYPE.CKA_VALUE, out ckAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception(
                        $"Failed to locate CKA_VALUE attribute of {objCont.getClassType()} Object. Container is not valid for Gemalto CSP Key Container structure",
                        returnCode);

                // ReSharper disable PossibleInvalidOperationException
                tmpAssocRef = ConversionUtilities.IntPtrToByteArray(((CK_ATTRIBUTE)ckAttrib).pValue, (int)((CK_ATTRIBUTE)ckAttrib).ulValueLen);
                // ReSharper restore PossibleInvalidOperationException
                if (tmpAssocRef == null)
                    throw new PKCS11Exception("Failed to successfully convert CKA_VALUE data to byte array",
                        PK11GEMReturnCodes.VALUE_CONVERSION_FAILED);
                // A value of 5 bytes or fewer cannot hold any reference once 2 leading and 3
                // trailing bytes are removed. For example, 5 bytes would resize to an empty array.
                if (tmpAssocRef.Length <= 5)
                    throw new PKCS11Exception(
                        "The CKA_VALUE field is of an invalid length. It can not contain the expected association data",
                        PKCS11ReturnCode.CKR_DATA_INVALID);
                // Strip off reference data not required for processing.
                tmpAssocRef = tmpAssocRef.Skip(2).ToArray();
                // Array.Resize to a smaller length keeps the leading elements, so this drops
                // exactly the 3 trailing bytes: the two fixed bytes and the key-type byte.
                Array.Resize(ref tmpAssocRef, tmpAssocRef.Length - 3);

                outAssociationReference = tmpAssocRef;
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                outAssociationReference = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }
        /// <summary>
        /// Check to determine whether the P11 Objects passed as an argument form an associated object
        /// matched to the association reference.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="reference">Association reference</param>
        /// <param name="objCont">Working object track</param>
        /// <param name="addObject">A boolean indicating the status of an association. </param>
        /// <param name="result">Indicates the status of an association.</param>
        /// <returns>operation result</returns>
        public override PKCS11ReturnCode OnFindAssocObject(PKCS11Wrapper wrapper,
                                                           P11TokenDetails tokenDetails,
                                                           uint session,
                                                           byte[] reference,
                                                           ref PKCS11ObjectContainer objCont,
                                                           ref bool addObject,
                                                           ref P11ObjectDetectedResult result)
        {
            // Decides whether an enumerated object belongs to the association by exact CKA_ID
            // match against reference. A match sets addObject and result to OBJDETECTED_COMPLETE.
            // Without a match, result is untouched and the non-OK code from hasAttributeWithValue
            // becomes this method's return value.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            // addObject is cleared before validation, so every early exit, whether bad arguments
            // or an exception, tells the caller not to add the object.
            addObject = false;
            try
            {
                // Validate arguments
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper arguments is null", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (session == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                if (objCont == null)
                    throw new PKCS11Exception("P11 Object Container is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // reference.Length is evaluated before the call, so a null reference throws
                // NullReferenceException and is reported as CKR_GENERAL_ERROR.
                returnCode = objCont.hasAttributeWithValue(CK_ATTRIBUTE_TYPE.CKA_ID,
                    P11ATTRIBVALSRCH.EXACT_MATCH,
                    reference,
                    reference.Length);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    addObject = false;
                }
                else
                {
                    addObject = true;
                    result = P11ObjectDetectedResult.OBJDETECTED_COMPLETE;
                }
            }
            catch (Exception ex)
            {
                string exceptionMess = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }
        /// <summary>
        /// Validates if the smart-card applet has more space available for additional key containers.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="existingKeyContainers">Existing List of key containers present in the system. Can be null, if there is only one key container  present.</param>
        /// <returns>operation result</returns>
        public override PKCS11ReturnCode OnAppletHasSpaceAvailable(PKCS11Wrapper wrapper,
                                                                   P11TokenDetails tokenDetails,
                                                                   List<IP11CardContentEntry> existingKeyContainers)
        {
            // Enforces a cap on the number of key containers. The applet's own MaxKeyContainers is
            // used when the card info chain resolves; otherwise a default of 4 applies. With a
            // null list, ?.Count gives null, the lifted >= is false, and CKR_OK is returned.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                // Check space available
                if (tokenDetails != null)
                {
                    // Only the first applet of the active definition is considered. A null
                    // cardInfo, CardFeatures or ActiveAppletDefinition yields null here and drops
                    // to the default cap.
                    IAppletInfo activeApplet = tokenDetails.cardInfo?.CardFeatures?.ActiveAppletDefinition?.Applets[0];
                    if (activeApplet != null)
                    {
                        // The comparison is >=, so the cap counts existing containers. With
                        // MaxKeyContainers 4, three existing containers pass and a fourth existing
                        // one makes the call fail with CONTENT_MGMT_NO_SPACE_AVAIL.
                        if (existingKeyContainers?.Count >= activeApplet.MaxKeyContainers)
                            throw new PKCS11Exception("The Maximum number of allowed Key Containers on the 'GEMSafe' applet is already met.",
                                PK11GEMReturnCodes.CONTENT_MGMT_NO_SPACE_AVAIL);
                    }
                    else
                    {
                        // Card info without an applet definition falls back to the class default
                        // of 4. This gives the same limit as the no-tokenDetails branch below;
                        // only the message differs.
                        if (existingKeyContainers?.Count >= MAX_GEMALTO_KEYCONT)
                            throw new PKCS11Exception("The Maximum number of allowed (default) Key Containers on the 'GEMSafe' applet is already met.",
                                PK11GEMReturnCodes.CONTENT_MGMT_NO_SPACE_AVAIL);
                    }
                }
                else
                {
                    // With no token details at all, the count is still checked against the default
                    // cap of 4.
                    if (existingKeyContainers?.Count >= MAX_GEMALTO_KEYCONT)
                        throw new PKCS11Exception("The Maximum number of allowed (default) Key Containers on the active applet is already met.",
                            PK11GEMReturnCodes.CONTENT_MGMT_NO_SPACE_AVAIL);
                }
            }
            catch (Exception ex)
            {
                var exceptionMess = string.Empty;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }

            return returnCode;
        }

        /// <summary>
        /// Generate a hashed association reference from the association ID, the current time and random padding.
        /// </summary>
        /// <param name="associationID">Association ID</param>
        /// <param name="outID">Out parameter for the hashed association reference</param>
        /// <returns>operation result</returns>
        protected PKCS11ReturnCode GenerateAssociationID(byte[] associationID, out byte[] outID)
        {
            // Builds a 20-byte reference: the ID, 8 bytes of current ticks, and random padding up
            // to a multiple of 32, hashed with SHA-1. Because time and randomness enter the hash,
            // it cannot be re-derived from the ID later. Code that needs it again reads it from
            // card objects, as GetAssociationReferenceForContentEntryObject does.
            PKCS11ReturnCode result = PKCS11ReturnCode.CKR_OK;
            byte[] tmpID = null;

            outID = null;
            try
            {
                // Validate arguments
                if (associationID == null)
                    throw new PKCS11Exception("The Association ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // The using block disposes the hash object even when ComputeHash or the copies
                // throw.
                using (var shA1 = new SHA1Managed())
                {
                    // The 8 extra bytes hold DateTime.Now.Ticks, a 64-bit value, placed right
                    // after the ID.
                    int tmpSize = associationID.Length + 8;
                    int unpaddedSize = tmpSize;
                    int modulo;

                    // Round = to up to multiple of 32.
                    if ((modulo = tmpSize % 32) != 0)
                        tmpSize += (32 - modulo);
                    // Rounding example: a 10-byte ID gives 18, 18 % 32 is 18, so 14 bytes are
                    // added, making 32. A 24-byte ID gives exactly 32 with no padding. A 30-byte
                    // ID gives 38, which rounds up to 64.
                    tmpID = new byte[tmpSize];
                    Array.Copy(associationID, 0, tmpID, 0, associationID.Length);
                    // BitConverter writes the ticks in the machine's byte order, and DateTime.Now
                    // is local time. Only uniqueness matters here, because the hash is never
                    // recomputed.
                    Array.Copy(BitConverter.GetBytes(DateTime.Now.Ticks), 0, tmpID, associationID.Length, 8);
                    // Fill with random bytes
                    if (tmpSize > unpaddedSize)
                    {
                        // Random.Next(1, 254) has an exclusive upper bound, so padding bytes
                        // always lie in 1..253 and are never 0, 254 or 255.
                        for (int i = unpaddedSize; i < tmpSize; i++)
                            tmpID[i] = (byte)_random.Next(1, 254);
                    }
                    // The buffer is replaced by its hash, so outID is always 20 bytes long,
                    // whatever the ID length or amount of padding.
                    tmpID = shA1.ComputeHash(tmpID);

                    outID = tmpID;
                }
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    result = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    result = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return result;
        }
        /// <summary>
        /// Encode Content entry ID according to Gemalto specification.
        /// </summary>
        /// <param name="keyPairDetails">Key pair details</param>
        /// <param name="associationID">Association ID</param>
        /// <param name="outContainerEntryID">Out parameter for the encoded container entry ID</param>
        /// <returns>operation result</returns>
        protected PKCS11ReturnCode GenerateKeyContainerEntryID(P11ContentEntryKeyDetails keyPairDetails,
                                                               byte[] associationID,
                                                               out byte[] outContainerEntryID)
        {
            // Encodes the entry ID as tag 0x01, a length byte, the reference, the fixed bytes 0x02
            // 0x01, and a key-type byte. For a 20-byte reference, the result is 25 bytes: 01 14
            // <reference> 02 01 then 01 for key exchange or 02 for signature.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            byte[] idBuffer = null;
            outContainerEntryID = null;

            try
            {
                if (keyPairDetails == null)
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                // The undefined key type is rejected here, before the buffer is built, so the
                // final key-type byte is normally one of the two values set below.
                if (keyPairDetails.keyPairType == P11KeyPairType.CSP_UNDEFINED)
                    throw new PKCS11Exception("CSP Key Pair Type is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (associationID == null)
                    throw new PKCS11Exception("association ID argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // The index walks the buffer left to right and finishes on the last slot, n + 4,
                // for an n-byte reference. The allocation below is exactly n + 5.
                int idBufferIdx = 0;
                // Build Gemalto PKCS#11 ID Buffer
                // Step 1. Tag
                idBuffer = new byte[2 + associationID.Length + 1 + 2];
                idBuffer[idBufferIdx] = 0x01;
                idBufferIdx++;
                // Step 2. Length of association ID
                idBuffer[idBufferIdx] = (byte)associationID.Length;
                // The cast keeps only the low 8 bits, so the length byte equals n only while n is
                // at most 255. The creation chain always passes the 20-byte hash, giving 0x14.
                idBufferIdx++;
                // Step 3: Copy Association ID
                Array.Copy(associationID, 0, idBuffer, idBufferIdx, associationID.Length);
                idBufferIdx += associationID.Length;
                // Step 4: Add '0x2'
                idBuffer[idBufferIdx] = 0x02;
                idBufferIdx++;
                // Step 5: Add '0x1'
                idBuffer[idBufferIdx] = 0x01;
                // new byte[] is zero-filled, so a key type other than CSP_KEY_EXCHANGE or
                // CSP_SIGNATURE leaves this final byte as 0.
                idBufferIdx++;
                // Step 6: Actual key -> 0x01 (key exchange) 0x02 (signature)
                if (keyPairDetails.keyPairType == P11KeyPairType.CSP_KEY_EXCHANGE)
                    idBuffer[idBufferIdx] = 0x01;
                else if (keyPairDetails.keyPairType == P11KeyPairType.CSP_SIGNATURE)
                    idBuffer[idBufferIdx] = 0x02;

                // The buffer is handed out as is, with no copy.
                outContainerEntryID = idBuffer;
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                outContainerEntryID = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }
        /// <summary>
        /// P11 Key Container Object - Attribute initialisation.
        /// </summary>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="keyPairDetails">Key Pair Details Arguments</param>
        /// <param name="associationID">Association ID. The value to be populated in the CKA_LABEL field in the Container Template.</param>
        /// <param name="associationReference">Association Reference. The value to be populated in the CKA_VALUE field in the Container Template.</param>
        /// <param name="outKeyContainerTemplate">Out Paramter. Populated Attribute Template</param>
        /// <returns>operation result</returns>
        public override PKCS11ReturnCode onCreatePopulatedKeyContainerTemplate(P11TokenDetails tokenDetails,
                                                                               P11ContentEntryKeyDetails keyPairDetails,
                                                                               byte[] associationID,
                                                                               byte[] associationReference,
                                                                               out CK_ATTRIBUTE?[] outKeyContainerTemplate)
        {
            // Fills a fixed seven-slot template for the container: a CKO_DATA token object that is
            // non-private and modifiable. CKA_APPLICATION is fixed, CKA_VALUE carries the
            // association reference, and CKA_LABEL carries the association ID. Per PKCS#11, a
            // non-private object can be read by a session that has not logged in.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            CK_ATTRIBUTE?[] tmpKeyContainerTemplate = null;

            outKeyContainerTemplate = null;
            try
            {
                CK_OBJECT ckaClass = CK_OBJECT.CKO_DATA;      // Default
                byte[] gemAppName = new byte[] { 0x43, 0x53, 0x50 }; // Default. ASCII encoded 'C', 'S', 'P'
                bool boolFlag;
                CK_ATTRIBUTE? ckaAttrib;

                // Validate Args
                if (keyPairDetails == null)
                    throw new PKCS11Exception("The Key Pair Details arguemtn is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (associationID == null)
                    throw new PKCS11Exception("The Association ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                // The limit is inclusive: a 255-byte ID is accepted, and 256 bytes or more gives
                // CKR_DATA_LEN_RANGE.
                if (associationID.Length > 255)
                    throw new PKCS11Exception("The key container name is of an invalid length", PKCS11ReturnCode.CKR_DATA_LEN_RANGE);
                if (associationReference == null)
                    throw new PKCS11Exception("association Reference is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // Slots are filled in the order 0 to 6. A failure partway through leaves the later
                // slots null, and destroyAttributes in the catch releases only what was created.
                tmpKeyContainerTemplate = new CK_ATTRIBUTE?[7];

                // CKA_CLASS
                ckaAttrib = null;
                // The class enum is cast to uint, because the attribute stores the numeric
                // CKO_DATA value.
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_CLASS, (uint)ckaClass, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_CLASS attribute", returnCode);
                tmpKeyContainerTemplate[0] = ckaAttrib;

                // CKA_TOKEN
                ckaAttrib = null;
                boolFlag = true;
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_TOKEN, boolFlag, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", returnCode);
                tmpKeyContainerTemplate[1] = ckaAttrib;

                // CKA_PRIVATE
                ckaAttrib = null;
                // CKA_PRIVATE false is what keeps the container readable before login. CKA_TOKEN
                // true above makes it persist on the card rather than only in the session.
                boolFlag = false;
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_PRIVATE, boolFlag, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_PRIVATE attribute", returnCode);
                tmpKeyContainerTemplate[2] = ckaAttrib;

                // CKA_MODIFIABLE
                ckaAttrib = null;
                boolFlag = true;
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_MODIFIABLE, boolFlag, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_MODIFIABLE attribute", returnCode);
                tmpKeyContainerTemplate[3] = ckaAttrib;

                // CKA_APPLICATION
                ckaAttrib = null;
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_APPLICATION, gemAppName, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_APPLICATION attribute", returnCode);
                tmpKeyContainerTemplate[4] = ckaAttrib;

                // CKA_VALUE
                ckaAttrib = null;
                // CKA_VALUE receives associationReference exactly as given.
                // GetAssociationReferenceForContentEntryObject later removes 2 leading and 3
                // trailing bytes from such a value, which matches the framing
                // GenerateKeyContainerEntryID produces.
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_VALUE, associationReference, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_VALUE attribute", returnCode);
                tmpKeyContainerTemplate[5] = ckaAttrib;

                // CKA_LABEL
                ckaAttrib = null;
                // The label holds the caller's association ID, the name AssociationIDString shows
                // in logs. The hashed link lives in CKA_VALUE.
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_LABEL, associationID, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_LABEL attribute", returnCode);
                tmpKeyContainerTemplate[6] = ckaAttrib;


                // Populate outKeyContainerTemplate ref.
                ckaAttrib = null;
                // On success the template is passed out without being destroyed here, so the
                // attribute resources stay alive for the caller.
                outKeyContainerTemplate = tmpKeyContainerTemplate;
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                if (tmpKeyContainerTemplate != null)
                {
                    // Releasing the partly built array here means a failed call leaves nothing for
                    // the caller to free. The out parameter is set to null just below.
                    PKCS11CKAUtils.destroyAttributes(ref tmpKeyContainerTemplate);
                    tmpKeyContainerTemplate = null;
                }

                outKeyContainerTemplate = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }
        /// <summary>
        /// Generates an RSA Public Key Templates.
        /// </summary>
        /// <param name="tokenDetails">tokenDetails contains the Smart-Card details</param>
        /// <param name="keyPairDetails">Contains the Key pair details</param>
        /// <param name="associationID">Association ID of the key pair</param>
        /// <param name="outPublicKeyTemplate">Output public key template</param>
        /// <returns>Returns a n operation result value </returns>
        public override PKCS11ReturnCode OnCreatePopulatedRSAPublicKeyTemplate(P11TokenDetails tokenDetails,
                                                                               P11ContentEntryKeyDetails keyPairDetails,
                                                                               byte[] associationID,
                                                                               out CK_ATTRIBUTE?[] outPublicKeyTemplate)
        {
            // Builds an eight-attribute RSA public key template. Encrypt and verify are enabled
            // for every key pair type, because the exchange/signature split is applied only to the
            // private key. keyPairDetails is not null-checked, so a null value throws at the first
            // property access and is reported as CKR_GENERAL_ERROR.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            bool boolTrue = true;
            // Typical Public Exponent
            byte[] publicExponent = { 1, 0, 1 };
            CK_ATTRIBUTE? ckaAttrib = null;
            CK_ATTRIBUTE?[] tmpPublicKeyTemplate = null;

            outPublicKeyTemplate = null;

            // Any one undefined field among type, size and key type rejects the whole request
            // before any attribute memory is allocated.
            try
            {
                // Validate details
                if ((keyPairDetails.keyPairType == P11KeyPairType.CSP_UNDEFINED) ||
                    (keyPairDetails.keyPairSize == P11KeyPairSize.CSP_UNDEFINED) ||
                    (keyPairDetails.P11KeyType == CK_KEY_TYPE.UNDEFINED))
                    throw new PKCS11Exception("One or more Key Pair Details are invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                // Set up default public key attributes
                tmpPublicKeyTemplate = new CK_ATTRIBUTE?[8];
                // CKA_TOKEN
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_TOKEN, boolTrue, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", returnCode);
                tmpPublicKeyTemplate[0] = ckaAttrib;
                // CKA_MODIFIABLE
                ckaAttrib = null;
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_MODIFIABLE, boolTrue, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_MODIFIABLE attribute", returnCode);
                tmpPublicKeyTemplate[1] = ckaAttrib;
                // CKA_ENCRYPT
                ckaAttrib = null;
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_ENCRYPT, boolTrue, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_ENCRYPT attribute", returnCode);
                tmpPublicKeyTemplate[2] = ckaAttrib;
                // CKA_VERIFY
                ckaAttrib = null;
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_VERIFY, boolTrue, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_VERIFY attribute", returnCode);
                tmpPublicKeyTemplate[3] = ckaAttrib;
                // CKA_KEY_TYPE
                ckaAttrib = null;
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_KEY_TYPE, (uint)keyPairDetails.P11KeyType, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_KEY_TYPE attribute", returnCode);
                tmpPublicKeyTemplate[4] = ckaAttrib;
                // CKA_MODULUS_BITS
                ckaAttrib = null;
                // The numeric value of the keyPairSize enum is written directly as the modulus
                // length in bits, so that enum's values must be bit counts.
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_MODULUS_BITS, (uint)keyPairDetails.keyPairSize, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_MODULUS_BITS attribute", returnCode);
                tmpPublicKeyTemplate[5] = ckaAttrib;
                // CKA_PUBLIC_EXPONENT
                ckaAttrib = null;
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT, publicExponent, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_PUBLIC_EXPONENT attribute", returnCode);
                tmpPublicKeyTemplate[6] = ckaAttrib;
                // CKA_ID
                ckaAttrib = null;
                // This CKA_ID is the value OnFindAssocObject later compares for an exact match, so
                // the public and private keys must receive the same associationID.
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_ID, associationID, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_ID attribute", returnCode);
                tmpPublicKeyTemplate[7] = ckaAttrib;

                ckaAttrib = null;
                outPublicKeyTemplate = tmpPublicKeyTemplate;
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                outPublicKeyTemplate = null;

                // Partly built templates are released on failure. outPublicKeyTemplate has already
                // been nulled, so the caller never holds freed attributes.
                if (tmpPublicKeyTemplate != null)
                    PKCS11CKAUtils.destroyAttributes(ref tmpPublicKeyTemplate);

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }
        /// <summary>
        /// Generates an RSA Private Key Template.
        /// </summary>
        /// <param name="tokenDetails">tokenDetails contains the Smart-Card details</param>
        /// <param name="keyPairDetails">Contains the Key pair details</param>
        /// <param name="associationID">Association ID of the key pair</param>
        /// <param name="outPrivateKeyTemplate">Output private key template</param>
        /// <returns>Returns a n operation result value </returns>
        public override PKCS11ReturnCode OnCreatePopulatedRSAPrivateKeyTemplate(P11TokenDetails tokenDetails,
                                                                               P11ContentEntryKeyDetails keyPairDetails,
                                                                               byte[] associationID,
                                                                               out CK_ATTRIBUTE?[] outPrivateKeyTemplate)
        {
            // Builds a six-slot RSA private key template: CKA_ID, token and private flags, decrypt
            // and sign by key pair type, then key type. Unlike the public template, a null
            // associationID is rejected explicitly.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            bool boolTrue = true;
            bool boolFalse = false;
            CK_ATTRIBUTE? ckaAttrib = null;
            CK_ATTRIBUTE?[] tmpPrivateKeyTemplate = null;

            outPrivateKeyTemplate = null;

            try
            {
                // Validate details
                if ((keyPairDetails.keyPairType == P11KeyPairType.CSP_UNDEFINED) ||
                    (keyPairDetails.keyPairSize == P11KeyPairSize.CSP_UNDEFINED) ||
                    (keyPairDetails.P11KeyType == CK_KEY_TYPE.UNDEFINED))
                    throw new PKCS11Exception("One or more Key Pair Details are invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (associationID == null)
                    throw new PKCS11Exception("The Key Container Association ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                // Create P11 private key attribute template
                tmpPrivateKeyTemplate = new CK_ATTRIBUTE?[6];
                // CKA_ID goes first and uses the same association value as the public key
                // template. This shared ID is what ties the two keys together during search.
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_ID, associationID, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_ID attribute", returnCode);
                tmpPrivateKeyTemplate[0] = ckaAttrib;
                ckaAttrib = null;

                // CKA_TOKEN
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_TOKEN, boolTrue, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_TOKEN attribute", returnCode);
                tmpPrivateKeyTemplate[1] = ckaAttrib;
                ckaAttrib = null;

                // CKA_PRIVATE
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_PRIVATE, boolTrue, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_MODIFIABLE attribute", returnCode);
                tmpPrivateKeyTemplate[2] = ckaAttrib;
                ckaAttrib = null;

                // A key-exchange pair may both decrypt and sign. A signature pair can only sign,
                // with decrypt explicitly false. For any other type, slots 3 and 4 stay null in
                // the returned array.
                if (keyPairDetails.keyPairType == P11KeyPairType.CSP_KEY_EXCHANGE)
                {
                    // CKA_DECRYPT
                    returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_DECRYPT, boolTrue, out ckaAttrib);
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to create CKA_DECRYPT attribute", returnCode);
                    tmpPrivateKeyTemplate[3] = ckaAttrib;
                    ckaAttrib = null;
                    // CKA_SIGN
                    returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_SIGN, boolTrue, out ckaAttrib);
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to create CKA_SIGN attribute", returnCode);
                    tmpPrivateKeyTemplate[4] = ckaAttrib;
                    ckaAttrib = null;
                }
                else if (keyPairDetails.keyPairType == P11KeyPairType.CSP_SIGNATURE)
                {
                    // CKA_DECRYPT
                    returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_DECRYPT, boolFalse, out ckaAttrib);
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to create CKA_DECRYPT attribute", returnCode);
                    tmpPrivateKeyTemplate[3] = ckaAttrib;
                    ckaAttrib = null;
                    // CKA_SIGN
                    returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_SIGN, boolTrue, out ckaAttrib);
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Failed to create CKA_SIGN attribute", returnCode);
                    tmpPrivateKeyTemplate[4] = ckaAttrib;
                    ckaAttrib = null;
                }

                // CKA_KEY_TYPE
                returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_KEY_TYPE, (uint)keyPairDetails.P11KeyType, out ckaAttrib);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create CKA_KEY_TYPE attribute", returnCode);
                tmpPrivateKeyTemplate[5] = ckaAttrib;
                ckaAttrib = null;

                outPrivateKeyTemplate = tmpPrivateKeyTemplate;
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                outPrivateKeyTemplate = null;

                if (tmpPrivateKeyTemplate != null)
                    PKCS11CKAUtils.destroyAttributes(ref tmpPrivateKeyTemplate);

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }
        /// <summary>
        /// Generates the CKA_VALUE, CKA_LABEL, and CKA_ID fields for the X509 Certificate.
        /// </summary>
        /// <param name="ASN1CertData">The DER encoded X.509 certificate</param>
        /// <param name="association">Association ID for the key pair</param>
        /// <param name="outX509CertTemplate">Returns an X509 certificate template based on th einformation supplied as arguments. The calling routine must call PKCS11CKAUtils.destroyAttribue method to release resources.</param>
        /// <returns>Returns a n operation result value</returns>
        public override PKCS11ReturnCode OnCreatePopulatedX509CertificateTemplate(byte[] ASN1CertData,
                                                                                  byte[] association,
                                                                                  out CK_ATTRIBUTE?[] outX509CertTemplate)
        {
            // Derives the certificate label from the DER data, then delegates to the base default
            // template builder, passing that label and the association value. A non-OK code from
            // the second call is returned directly, without going through the catch or being
            // logged here.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;

            outX509CertTemplate = null;

            try
            {
                string certLabel = string.Empty;
                // The label must be built first, because the default template builder needs it as
                // an input.
                returnCode = DefaultCreateCertificateLabel(ASN1CertData, out certLabel);

                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("defaultCreateCertificateLabel failed", returnCode);

                returnCode = DefaultCreatePopulatedX509CertificateTemplate(ASN1CertData, certLabel, association, out outX509CertTemplate);
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                outX509CertTemplate = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }
        /// <summary>
        /// Called when a new Key container has been created. This allows the Processor to reset the association ID
        /// to be used for association when the associated ID is reloaded.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="associationID">association ID</param>
        /// <param name="keyContainerHandle">Newly created key container's handle</param>
        /// <param name="associationReference">Current development association reference</param>
        /// <param name="outAssociationID">Out parameter for association reference to be used</param>
        /// <returns></returns>
        public override PKCS11ReturnCode onKeyContainerObjectCreated(PKCS11Wrapper wrapper,
                                                                     P11TokenDetails tokenDetails,
                                                                     uint session,
                                                                     byte[] associationID,
                                                                     uint keyContainerHandle,
                                                                     byte[] associationReference,
                                                                     out byte[] outAssociationID)
        {
            // The reference is passed through unchanged, so the creation flow keeps using the
            // reference it already had; the handle and other arguments are ignored.
            outAssociationID = associationReference;
            return PKCS11ReturnCode.CKR_OK;
        }
        /// <summary>
        /// Called before a cert imported is done. This allows any modification is required.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="contEntry">Existing key container entry to be associated with</param>
        /// <param name="associationReference">Current association reference</param>
        /// <param name="assoicationID">association ID reference to be amended to</param>
        /// <returns>PKCS11ReturnCode state if operation succeeded or not.</returns>
        public override PKCS11ReturnCode OnBeforeImport(PKCS11Wrapper wrapper, 
                                                        P11TokenDetails tokenDetails, 
                                                        uint session, 
                                                        IP11CardContentEntry contEntry, 
                                                        byte[] associationReference,
                                                        ref byte[] assoicationID)
        {
            // No change is made before import: assoicationID is left as passed and CKR_OK is
            // always returned.
            return PKCS11ReturnCode.CKR_OK;
        }
        /// <summary>
        /// Called when a new X.509 certificate has successfully been imported. Allows a chance to modify P11 objects.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="associationID">association ID</param>
        /// <param name="ASN1Data">Public ASN.1 DER data used to extend</param>
        /// <param name="X509CertTemplate">Current created X509 certificate template</param>
        /// <returns>PKCS11ReturnCode state if operation succeeded or not.</returns>
        public override PKCS11ReturnCode OnImportCompleted(PKCS11Wrapper wrapper,
                                                           P11TokenDetails tokenDetails,
                                                           uint session,
                                                           byte[] associationID,
                                                           byte[] ASN1Data,
                                                           ref CK_ATTRIBUTE?[] X509CertTemplate)
        {
            // After a certificate import, copies the stored certificate's CKA_LABEL onto the
            // matching public and private keys, so all three objects share one label. The entry is
            // found through a temporary key container handler bound to this processor.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            CK_ATTRIBUTE? ckaLabel = null;

            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (session == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                if (associationID == null)
                    throw new PKCS11Exception("The Association ID is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (ASN1Data == null)
                    throw new PKCS11Exception("ASN.1 Certificate Data is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                // X509CertTemplate is only checked for null. The label applied below is read from
                // the certificate object already on the token, not from this template.
                if (X509CertTemplate == null)
                    throw new PKCS11Exception("X509CertTemplate array is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // Simulate a P11 Content handler
                IP11CardContentEntry tmpKeyCont = null;
                var keyContainerHandler = new P11CSPKeyContainerHandler();
                // The temporary handler is initialised with this processor, so its lookup uses
                // this class's callbacks.
                returnCode = keyContainerHandler.Initialize(this);

                // A failure in either the handler initialisation or the lookup is reported as
                // CKR_ARGUMENTS_BAD, whatever the underlying code was; the real code is dropped.
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to initialize P11 CSP Key Container handler", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                returnCode = keyContainerHandler.GetFirstAssociatedCardContentEntryByAssociationID(wrapper, tokenDetails, session, associationID, false, out tmpKeyCont);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("getFirstKeyContainerByName failed", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // Requires the entry to be flagged as having a certificate and a key pair that is
                // both present and valid. Otherwise the call ends with CKR_DATA_INVALID, and the
                // ID is logged as colon-separated hex.
                if (!tmpKeyCont.contentFlags.HasFlag(P11ContentEntryFlags.P11CONT_X509CERT_PRESENT))
                    throw new PKCS11Exception("No X.509 certificate with association ID '" + ConversionUtilities.ByteArrayToHexString(associationID, ":") + "'", PKCS11ReturnCode.CKR_DATA_INVALID);
                if ((!tmpKeyCont.contentFlags.HasFlag(P11ContentEntryFlags.P11CONT_KEYPAIR_PRESENT)) || (!tmpKeyCont.contentFlags.HasFlag(P11ContentEntryFlags.P11CONT_KEYPAIR_VALID)))
                    throw new PKCS11Exception("No Valid Key Pair with association ID '" + ConversionUtilities.ByteArrayToHexString(associationID, ":") + "'", PKCS11ReturnCode.CKR_DATA_INVALID);

                // findAttribute is expected to fill ckaLabel whenever it returns CKR_OK, since the
                // cast in the loop below assumes a value.
                returnCode = tmpKeyCont.certificateObject.findAttribute(CK_ATTRIBUTE_TYPE.CKA_LABEL, out ckaLabel);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("findAttribute failed", returnCode);

                // Add CKA_LABEL to public and private key
                for (int i = 0; i < 2; i++)
                {
                    // Pass 0 sets the public key and pass 1 the private key, each with a
                    // one-attribute array and count 1. If the private key update fails, the public
                    // key keeps its new label.
                    returnCode = wrapper.C_SetAttributeValue(session,
                                                             i == 0 ? tmpKeyCont.publicKeyObject.getObjectHandle() : tmpKeyCont.privateKeyObject.getObjectHandle(),
                                                             new[] { (CK_ATTRIBUTE)ckaLabel },
                                                             1);

                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("C_SetAttributeValue failed", returnCode);
                }
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }
        /// <summary>
        /// Destroy all P11ContentEntries on the card. This is an invasive operation and will typically only be 
        /// called on a smart-card that is to be cleared prior to a card first-use.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="hSession">session used to communicate with Cryptoki</param>
        /// <returns></returns>
        public override PKCS11ReturnCode OnDeleteAllAssociatedCardContentEntries(PKCS11Wrapper wrapper,
                                                                                 P11TokenDetails tokenDetails,
                                                                                 uint hSession)
        {
            // Destroys every content entry on the token. It requires a session in one of the two
            // user-logged-in states, then searches the full set, then destroys each entry's
            // objects one by one. Per-object failures are collected rather than aborting the loop.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            PKCS11ReturnCode returnError = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> keyContainers = null;

            try
            {
                // This method and the delete-by-ID method report a null wrapper as
                // CKR_GENERAL_ERROR rather than CKR_ARGUMENTS_BAD.
                if (wrapper == null)
                    throw new PKCS11Exception("wrapper arguments is null", PKCS11ReturnCode.CKR_GENERAL_ERROR);
                if (hSession == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);

                // Validate the state of the session
                CK_SESSION_INFO sessionInfo = new CK_SESSION_INFO();
                returnCode = wrapper.C_GetSessionInfo(hSession, ref sessionInfo);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("C_GetSessionInfo failed", returnCode);
                // Only CKS_RW_USER_FUNCTIONS and CKS_RO_USER_FUNCTIONS pass. A public session or
                // an SO session gets CKR_USER_NOT_LOGGED_IN before anything is searched.
                if ((sessionInfo.state != CK_STATE.CKS_RW_USER_FUNCTIONS) && (sessionInfo.state != CK_STATE.CKS_RO_USER_FUNCTIONS))
                    throw new PKCS11Exception("Session is not logged in as required", PKCS11ReturnCode.CKR_USER_NOT_LOGGED_IN); 

                // Retrieve key containers
                returnCode = OnSearchForAssociatedCardContentEntries(wrapper, tokenDetails, hSession, null, P11CONTENTSRCH.ID_LABEL_COMPLETE_SET | P11CONTENTSRCH.TOUCH_EVERY_CONTENT | P11CONTENTSRCH.COMPLETE_CONTENT_VERIFY, ref keyContainers);
                // An empty card is only logged, and SMARTCARD_NO_CONTAINERS itself is the code
                // returned. A caller that checks for CKR_OK must also accept this code as "nothing
                // to delete".
                if (returnCode == PK11GEMReturnCodes.SMARTCARD_NO_CONTAINERS)
                    LogManager.GetCurrentClassLogger()?.Warn("Smart Card is potentially empty");
                else
                {
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("getAllKeyContainers failed", returnCode);
                    if (keyContainers == null)
                        throw new PKCS11Exception("P11 Container entries is invalid", PKCS11ReturnCode.CKR_GENERAL_ERROR);

                    // Objects are destroyed in the order certificate, public key, private key,
                    // then the container. Every failure is logged and remembered in returnError,
                    // and the loop continues, so one bad object does not stop the rest.
                    foreach (IP11CardContentEntry keyContainer in keyContainers)
                    {
                        // if certificate object, destroy
                        if (keyContainer == null)
                            continue;
                        // The label is only used in warning messages; it does not affect which
                        // objects are destroyed.
                        string descStr = AssociationIDString(keyContainer.associationID);

                        if (keyContainer.certificateObject != null)
                        {
                            returnCode = wrapper.C_DestroyObject(hSession, keyContainer.certificateObject.getObjectHandle());
                            if (returnCode != PKCS11ReturnCode.CKR_OK)
                            {
                                returnError = returnCode;
                                LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy certificate object for key container '" + descStr + "'");
                            }
                        }
                        // Destroy public key object if any
                        if (keyContainer.publicKeyObject != null)
                        {
                            returnCode = wrapper.C_DestroyObject(hSession, keyContainer.publicKeyObject.getObjectHandle());
                            if (returnCode != PKCS11ReturnCode.CKR_OK)
                            {
                                returnError = returnCode;
                                LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Public Key object for key container '" + descStr + "'");
                            }
                        }
                        // Destroy private key object if any
                        if (keyContainer.privateKeyObject != null)
                        {
                            returnCode = wrapper.C_DestroyObject(hSession, keyContainer.privateKeyObject.getObjectHandle());
                            if (returnCode != PKCS11ReturnCode.CKR_OK)
                            {
                                returnError = returnCode;
                                LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Private Key object for key container '" + descStr + "'");
                            }
                        }
                        // There is no explicit private key object, destroy key container
                        if ((keyContainer.containerObject != null) && (keyContainer.privateKeyObject == null))
                        {
                            // The container object is destroyed only when no private key object
                            // was found. When a private key exists, this loop leaves the container
                            // object in place.
                            returnCode = wrapper.C_DestroyObject(hSession, keyContainer.containerObject.getObjectHandle());
                            // CKR_OBJECT_HANDLE_INVALID is not recorded as a failure. The check
                            // just below logs it and resets returnCode to CKR_OK.
                            if ((returnCode != PKCS11ReturnCode.CKR_OK) && (returnCode != PKCS11ReturnCode.CKR_OBJECT_HANDLE_INVALID))
                            {
                                returnError = returnCode;
                                LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Key Container object for key container '" + descStr + "'");
                            }
                            // The SafeNet PKCS#11 library will actually delete objects itself where there is a key reference
                            // stored within the key container. As such this is an acceptable condition.
                            if (returnCode == PKCS11ReturnCode.CKR_OBJECT_HANDLE_INVALID)
                            {
                                LogManager.GetCurrentClassLogger()?.Warn("CKR_OBJECT_HANDLE_INVALID error could be a false positive as, the container may have already been destroyed by the Smart Card Applet. Key container '" + descStr + "'");
                                returnCode = PKCS11ReturnCode.CKR_OK;
                            }
                        }
                    }

                    // Any recorded failure collapses to CKR_GENERAL_ERROR, and the specific code
                    // survives only in the log. For example, if one certificate out of three
                    // entries fails to delete, the rest are still destroyed but the result is
                    // CKR_GENERAL_ERROR.
                    if (returnError != PKCS11ReturnCode.CKR_OK)
                        returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                }
            }
            catch (Exception ex)
            {
                string exceptionMess = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }
        /// <summary>
        /// Destroys all P11ContentEntries matching the association criteria. Associated ID must match if
        /// a partial delete is not requested.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="hSession">session used to communicate with Cryptoki</param>
        /// <param name="associationID">Association ID identifying target content entries</param>
        /// <param name="partial">True for partial compare, false for complete comparison</param>
        /// <returns></returns>
        public override PKCS11ReturnCode OnDeleteAssociatedCardContentByAssociationID(PKCS11Wrapper wrapper,
                                                                                 P11TokenDetails tokenDetails,
                                                                                 uint hSession,
                                                                                 byte[] associationID,
                                                                                 bool partial)
        {
            // Like the delete-all method, but the search is limited to association IDs matching
            // associationID. With partial true, the search flag is PARTIAL_ID_LABEL_COMPLETE_SET;
            // otherwise it is ID_LABEL_COMPLETE_SET. Two behaviours differ: an empty result list
            // fails here, and null entries are not skipped.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            PKCS11ReturnCode returnError = PKCS11ReturnCode.CKR_OK;
            List<IP11CardContentEntry> keyContainers = null;

            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("wrapper arguments is null", PKCS11ReturnCode.CKR_GENERAL_ERROR);
                if (hSession == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);

                // Validate the state of the session
                CK_SESSION_INFO sessionInfo = new CK_SESSION_INFO();
                returnCode = wrapper.C_GetSessionInfo(hSession, ref sessionInfo);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("C_GetSessionInfo failed", returnCode);
                // The session must be logged in as a user, in read-write or read-only state, the
                // same gate as the delete-all method.
                if ((sessionInfo.state != CK_STATE.CKS_RW_USER_FUNCTIONS) && (sessionInfo.state != CK_STATE.CKS_RO_USER_FUNCTIONS))
                    throw new PKCS11Exception("Session is not logged in as required", PKCS11ReturnCode.CKR_USER_NOT_LOGGED_IN); 
                // Retrieve key containers
                returnCode = OnSearchForAssociatedCardContentEntries(wrapper, tokenDetails, hSession, associationID, (partial ? P11CONTENTSRCH.PARTIAL_ID_LABEL_COMPLETE_SET : P11CONTENTSRCH.ID_LABEL_COMPLETE_SET) | P11CONTENTSRCH.TOUCH_EVERY_CONTENT | P11CONTENTSRCH.COMPLETE_CONTENT_VERIFY, ref keyContainers);

                // Smart Card is still in a usable state but has no content entries
                if (returnCode == PK11GEMReturnCodes.SMARTCARD_NO_CONTAINERS)
                    LogManager.GetCurrentClassLogger()?.Warn("Smart Card is potentially empty");
                else
                {
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("getFirstAssociatedCardContentEntryByAssociationID failed", returnCode);
                    // Unlike the delete-all method, an empty list fails with CKR_GENERAL_ERROR
                    // rather than completing as a no-op.
                    if ((keyContainers == null) || (keyContainers.Count <= 0))
                        throw new PKCS11Exception("P11 Container entries is invalid", PKCS11ReturnCode.CKR_GENERAL_ERROR);

                    foreach (IP11CardContentEntry keyContainer in keyContainers)
                    {
                        // There is no null check on keyContainer here. A null entry in the list
                        // throws at this property access and ends the loop with CKR_GENERAL_ERROR.
                        string descStr = AssociationIDString(keyContainer.associationID);

                        if (keyContainer.certificateObject != null)
                        {
                            returnCode = wrapper.C_DestroyObject(hSession, keyContainer.certificateObject.getObjectHandle());
                            if (returnCode != PKCS11ReturnCode.CKR_OK)
                            {
                                returnError = returnCode;
                                LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy certificate object for key container '" + descStr + "'");
                            }
                        }
                        // Destroy public key object if any
                        if (keyContainer.publicKeyObject != null)
                        {
                            returnCode = wrapper.C_DestroyObject(hSession, keyContainer.publicKeyObject.getObjectHandle());
                            if (returnCode != PKCS11ReturnCode.CKR_OK)
                            {
                                returnError = returnCode;
                                LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Public Key object for key container '" + descStr + "'");
                            }
                        }
                        // Destroy private key object if any
                        if (keyContainer.privateKeyObject != null)
                        {
                            returnCode = wrapper.C_DestroyObject(hSession, keyContainer.privateKeyObject.getObjectHandle());
                            if (returnCode != PKCS11ReturnCode.CKR_OK)
                            {
                                returnError = returnCode;
                                LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Private Key object for key container '" + descStr + "'");
                            }
                        }
                        // No explicit private key object, destroy key container object
                        if ((keyContainer.containerObject != null) && (keyContainer.privateKeyObject == null))
                        {
                            // As in the delete-all method, the container is removed explicitly
                            // only when the entry has no private key object.
                            returnCode = wrapper.C_DestroyObject(hSession, keyContainer.containerObject.getObjectHandle());
                            if ((returnCode != PKCS11ReturnCode.CKR_OK) && (returnCode != PKCS11ReturnCode.CKR_OBJECT_HANDLE_INVALID))
                            {
                                returnError = returnCode;
                                LogManager.GetCurrentClassLogger()?.Warn("Failed to destroy Key Container object for key container '" + descStr + "'");
                            }
                            // The SafeNet PKCS#11 library will actually delete objects itself where there is a key reference
                            // stored within the key container. As such this is an acceptable condition.
                            if (returnCode == PKCS11ReturnCode.CKR_OBJECT_HANDLE_INVALID)
                            {
                                LogManager.GetCurrentClassLogger()?.Warn("CKR_OBJECT_HANDLE_INVALID error could be a false positive as, the container may have already been destroyed by the Smart Card Applet. Key container '" + descStr + "'");
                                returnCode = PKCS11ReturnCode.CKR_OK;
                            }
                        }
                    }

                    // Collapses any individual failure into CKR_GENERAL_ERROR. When nothing
                    // failed, returnCode is CKR_OK from the search or from the last successful
                    // destroy.
                    if (returnError != PKCS11ReturnCode.CKR_OK)
                        returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                }
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }
        /// <summary>
        /// Verify Gemalto Applet User or Admin Pin.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="userType">user type. Admin or User</param>
        /// <param name="pinNumber">Pin number to be verified</param>
        /// <param name="retries">User or Admin pin retries left</param>
        /// <returns>Operation return code</returns>
        public override PKCS11ReturnCode OnVerifySmartCardPin(PKCS11Wrapper wrapper,
                                                              P11TokenDetails tokenDetails,
                                                              uint session,
                                                              CK_USER_TYPE userType,
                                                              string pinNumber,
                                                              ref int retries)
        {
            // retries is set to -1 before any check, so it reads -1 after a validation failure.
            // Otherwise VerifyPin writes the count through its ref parameter.
            retries = -1;
            PKCS11ReturnCode tmpReturnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                var apduClass = new GemaltoAPDU();

                // Validate arguments
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (session == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                // Only an empty string is rejected. A null PIN passes this check and goes to
                // VerifyPin as is.
                if (pinNumber == "")
                    throw new PKCS11Exception("pin number argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                if ((tokenDetails == null) || (string.IsNullOrWhiteSpace(tokenDetails.parentSlot?.slotInfo.slotDescription)))
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                SCardFunctionReturnCodes tmpSCardReturnCode;
                // The PIN is verified by an APDU sent to the reader, not by C_Login. The wrapper
                // and session are validated, but neither is used for the verification.
                string readerName = tokenDetails?.parentSlot?.slotInfo.slotDescription.Trim();

                // Verify the supplied Gemalto Security Store Pin. 
                if ((tmpSCardReturnCode =
                        apduClass.VerifyPin(readerName,
                            userType == CK_USER_TYPE.CKU_SO
                                ? APDUPIN.GEMALTO_SECURITY_STORE_PIN_ADMIN
                                : APDUPIN.GEMALTO_SECURITY_STORE_PIN_USER, pinNumber, ref retries)) !=
                    SCardFunctionReturnCodes.SCARDFUNCTION_OK)
                {
                    // CKU_SO selects the admin PIN reference, and any other user type selects the
                    // user PIN. The error text and the translated smart-card code report which of
                    // the two failed.
                    string response = "ISO7816 Gemalto " + ((userType == CK_USER_TYPE.CKU_SO) ? "SO Pin" : "User Pin") +
                                      " Pin verification failed";
                    throw new PKCS11Exception(response, SCardReturnCodeToPKCS11ReturnCode(tmpSCardReturnCode));
                }
            }
            catch (Exception ex)
            {
                string exceptionMess = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    tmpReturnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    tmpReturnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return tmpReturnCode;
        }
        /// <summary>
        /// Change PKCS#11 user pin. 
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="oldPin">Old pin</param>
        /// <param name="newPin">New pin</param>
        /// <returns></returns>
        public override PKCS11ReturnCode OnChangeUserPinNumber(PKCS11Wrapper wrapper,
                                                               P11TokenDetails tokenDetails,
                                                               uint session,
                                                               string oldPin,
                                                               string newPin)
        {
            // The user PIN is changed through C_SetPIN on the given session. Per PKCS#11, this
            // applies to the user logged into that session, or to the normal user if no one is
            // logged in. tokenDetails is not used.
            PKCS11ReturnCode tmpReturnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                // Validate arguments
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (session == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                if (oldPin == "")
                    throw new PKCS11Exception("Old Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                // Only empty strings are rejected. A null PIN passes, then throws at .Length below
                // and is reported as CKR_GENERAL_ERROR.
                if (newPin == "")
                    throw new PKCS11Exception("New Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // Change pin number
                tmpReturnCode = wrapper.C_SetPIN(session, oldPin, (uint)oldPin.Length, newPin, (uint)newPin.Length);
            }
            catch (Exception ex)
            {
                string exceptionMess = null;
                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    tmpReturnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    tmpReturnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }
                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return tmpReturnCode;
        }
        /// <summary>
        /// Change PKCS#11 admin pin.
        /// </summary>
        /// <param name="wrapper">Initialised PKCS#11 Wrapper object</param>
        /// <param name="tokenDetails">contains the Smart-Card details</param>
        /// <param name="session">session used to communicate with Cryptoki</param>
        /// <param name="oldAdminPin">Old admin pin</param>
        /// <param name="newAdminPin">New admin pin</param>
        /// <returns></returns>
        public override PKCS11ReturnCode OnChangeAdminPinNumber(PKCS11Wrapper wrapper,
                                                               P11TokenDetails tokenDetails,
                                                               uint session,
                                                               string oldAdminPin,
                                                               string newAdminPin)
        {
            PKCS11ReturnCode tmpReturnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                // The admin PIN is changed by APDU, addressed to the reader named by the slot
                // description; the PKCS#11 session is only validated, not used.
                var apduClass = new GemaltoAPDU();

                // Validate arguments
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (session == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                if (oldAdminPin == "")
                    throw new PKCS11Exception("Old Admin Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (newAdminPin == "")
                    throw new PKCS11Exception("New Admin Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                if ((tokenDetails == null) || (string.IsNullOrWhiteSpace(tokenDetails.parentSlot?.slotInfo.slotDescription)))
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                SCardFunctionReturnCodes tmpSCardReturnCode;
                // The trimmed slot description is the reader name, as in the serial number and PIN
                // verify methods.
                string readerName = tokenDetails?.parentSlot?.slotInfo.slotDescription.Trim();

                // Change admin pin number
                if ((tmpSCardReturnCode = apduClass.ChangeAdminPin(readerName, oldAdminPin, newAdminPin)) != SCardFunctionReturnCodes.SCARDFUNCTION_OK)
                {
                    // SafeNet PKCS#11 does not provide facilities to change the Smart Card 'SO' Security Store pin, this
                    // functionality is only provided by the Gemalto PKCS#11 module.
                    throw new PKCS11Exception("ISO7816 Gemalto Admin Pin Change failed", SCardReturnCodeToPKCS11ReturnCode(tmpSCardReturnCode));
                }
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    tmpReturnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    tmpReturnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }

            return tmpReturnCode;
        }
        /// <summary>
        /// Override to enable card unlock of user pin
        /// </summary>
        /// <param name="wrapper"></param>
        /// <param name="tokenDetails"></param>
        /// <param name="session"></param>
        /// <param name="adminPin"></param>
        /// <param name="newUserPin"></param>
        /// <returns></returns>
        public override PKCS11ReturnCode OnUnblockUserPinNumber(PKCS11Wrapper wrapper,
                                                                P11TokenDetails tokenDetails,
                                                                uint session,
                                                                string adminPin,
                                                                string newUserPin)
        {
            // Unblocks the user PIN by APDU, using the admin PIN to authorise and setting
            // newUserPin as the new user PIN. The session is only validated.
            PKCS11ReturnCode tmpReturnCode = PKCS11ReturnCode.CKR_OK;

            try
            {
                var apduClass = new GemaltoAPDU();

                // Validate arguments
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (session == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);
                if (adminPin == "")
                    throw new PKCS11Exception("Old Admin Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (newUserPin == "")
                    throw new PKCS11Exception("New User Pin argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                if ((tokenDetails == null) || (string.IsNullOrWhiteSpace(tokenDetails.parentSlot?.slotInfo.slotDescription)))
                    throw new PKCS11Exception("tokenDetails argument is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                SCardFunctionReturnCodes tmpSCardReturnCode;
                // The reader is addressed by the trimmed slot description, so the slot must carry
                // a non-blank description, which the check above ensures.
                string readerName = tokenDetails?.parentSlot?.slotInfo.slotDescription.Trim();

                // Unblock user pin number
                if ((tmpSCardReturnCode = apduClass.UnblockUserPin(readerName, adminPin, newUserPin)) != SCardFunctionReturnCodes.SCARDFUNCTION_OK)
                {
                    throw new PKCS11Exception("ISO7816 Gemalto Unblock Pin failed", SCardReturnCodeToPKCS11ReturnCode(tmpSCardReturnCode));
                }
            }
            catch (Exception ex)
            {
                string exceptionMess = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    tmpReturnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    tmpReturnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }

            return tmpReturnCode;
        }
        /// <summary>
        /// Retrieve the certificate, key container and key references from the current smart card.
        /// </summary>
        /// <param name="hSession">session used to communicate with Cryptoki</param>
        /// <param name="contentEntries">List receiving the detected content entries</param>
        /// <returns>PKCS11ReturnCode state if operation succeeded or not.</returns>
        public override PKCS11ReturnCode OnSearchForAssociatedCardContentEntries(PKCS11Wrapper wrapper,
                                                                                 P11TokenDetails tokenDetails,
                                                                                 uint hSession,
                                                                                 byte[] associationID,
                                                                                 P11CONTENTSRCH searchCriteria,
                                                                                 ref List<IP11CardContentEntry> contentEntries)
        {
            // Enumerates only CKO_DATA objects. For each one, the callback below calls
            // processCSPKeyContainer with the captured associationID and searchCriteria, and
            // collects each created entry in tmpKeyConts. The merged list is written to
            // contentEntries only when enumeration returns CKR_OK.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            onObjectDetectedExDelegate objDetectedDelegate = null;
            List<IP11CardContentEntry> tmpKeyConts = null;
            List<PKCS11ObjectContainer> objContList = null;

            try
            {
                // Validate method arguments.
                if (wrapper == null)
                    throw new PKCS11Exception("wrapper arguments is null", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                if (hSession == 0)
                    throw new PKCS11Exception("session is invalid", PKCS11ReturnCode.CKR_SESSION_HANDLE_INVALID);

                // Register local onObjectDetectedEx callback method
                objDetectedDelegate = delegate (PKCS11Wrapper w, P11TokenDetails d, uint s, ref PKCS11ObjectContainer objCont, ref bool addObject, ref P11ObjectDetectedResult result)
                {
                    PKCS11ReturnCode entryReturnCode = PKCS11ReturnCode.CKR_OK;
                    IP11CardContentEntry tmpKeyCont = null;
                    // The callback never sets addObject to true. Results reach the caller only
                    // through tmpKeyConts, not through the enumerator's own object list.
                    addObject = false;
                    try
                    {
                        // Attempt to create content entry. 
                        entryReturnCode = processCSPKeyContainer(w, d, s, ref objCont, associationID, searchCriteria, ref tmpKeyCont, ref result);

                        // Only entries that were created or are not present are acceptable here, any other failure is unexpected.
                        if ((entryReturnCode != PKCS11ReturnCode.CKR_OK) && (entryReturnCode != PK11GEMReturnCodes.CONTENT_ENTRY_NOT_PRESENT) && (entryReturnCode != PK11GEMReturnCodes.CONTENT_ASSOCOBJ_MISSING))
                            throw new PKCS11Exception("processCSPKeyContainer failed.", entryReturnCode);

                        // If created add Content Entry to result array
                        if ((entryReturnCode == PKCS11ReturnCode.CKR_OK) && (tmpKeyCont != null))
                        {
                            // The list is created lazily, so it stays null if no entry is ever
                            // created, and that null can then be what contentEntries receives.
                            if (tmpKeyConts == null)
                                tmpKeyConts = new List<IP11CardContentEntry>();
                            // Entries are deduplicated by association ID and the first one wins.
                            // If two container objects yield the same ID, the second entry is
                            // discarded.
                            if (tmpKeyConts.Find(e => e.associationID.SequenceEqual(tmpKeyCont.associationID)) == null)
                                tmpKeyConts.Add(tmpKeyCont);
                            // The local is cleared so the next object starts from an empty entry.
                            tmpKeyCont = null;
                        }
                        // The P11 Key Container isn't present, report it as a missing associated object.
                        else if (entryReturnCode == PK11GEMReturnCodes.CONTENT_ENTRY_NOT_PRESENT)
                            entryReturnCode = PK11GEMReturnCodes.CONTENT_ASSOCOBJ_MISSING;
                    }
                    catch (Exception ex)
                    {
                        string exceptionMess;
                        // For single-entry searches, an error while the enumerator was set to
                        // continue switches it to stop. Multi-entry searches keep enumerating
                        // after a failed object.
                        if (((searchCriteria & P11CONTENTSRCH.OBJECT_COMPLETE) == P11CONTENTSRCH.SINGLE_ENTRY) && (result == P11ObjectDetectedResult.OBJDETECTED_CONTINUE))
                            result = P11ObjectDetectedResult.OBJDETECTED_STOP;

                        if (ex.GetType() == typeof(PKCS11Exception))
                        {
                            entryReturnCode = ((PKCS11Exception)ex).returnCode;
                            exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                        }
                        else
                        {
                            entryReturnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                            exceptionMess = "Exception Occurred - " + ex.Message + ".";
                        }
                        LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
                    }
                    // The callback's own catch turns a thrown code back into a return value, so
                    // enumerateCardContent receives failures as codes rather than exceptions.
                    return entryReturnCode;
                };
                // tmpKeyConts is read right after this call, so the entries available are the ones
                // the callback collected while enumeration ran.
                returnCode = PKCS11Utilities.enumerateCardContent(wrapper, tokenDetails, hSession, new CK_OBJECT[]
                { CK_OBJECT.CKO_DATA }, P11ENUMERATE.CONTENT_CREATE_OBJECT_MAP, objDetectedDelegate, ref objContList);

                // Error checking
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                {
                    // CONTENT_ASSOCOBJ_MISSING and SMARTCARD_NO_CONTAINERS are returned without
                    // error, but nothing is merged, so contentEntries is left exactly as the
                    // caller passed it.
                    if (returnCode != PK11GEMReturnCodes.CONTENT_ASSOCOBJ_MISSING && returnCode != PK11GEMReturnCodes.SMARTCARD_NO_CONTAINERS)
                        throw new PKCS11Exception("enumerateCardContent failed", returnCode);
                }
                else
                {
                    // A null target is replaced by the collected list, which may itself be null.
                    // Otherwise the collected entries are appended to the caller's existing list.
                    if (contentEntries == null)
                        contentEntries = tmpKeyConts;
                    else
                        contentEntries.AddRange(tmpKeyConts);
                }

            }
            catch (Exception ex)
            {
                string exceptionMess;

                // On failure the caller's list reference is replaced with null, discarding any
                // list it passed in, not just the entries added by this call.
                contentEntries = null;

                if (ex.GetType() == typeof(PKCS11Exception))
                {
                    returnCode = ((PKCS11Exception)ex).returnCode;
                    exceptionMess = "PKCS#11 Exception Occurred - " + ex.Message;
                }
                else
                {
                    returnCode = PKCS11ReturnCode.CKR_GENERAL_ERROR;
                    exceptionMess = "Exception Occurred - " + ex.Message + ".";
                }

                LogManager.GetCurrentClassLogger()?.Error(exceptionMess);
            }
            return returnCode;
        }

        /// <summary>
        /// Vendor defined return codes used by this processor.
        /// </summary>
        private static class PK11GEMReturnCodes
        {
            /// <summary>
            /// Vendor return codes that sit outside the standard CKR set. unchecked lets each
            /// constant conversion compile even if the value exceeds the range of the enum's
            /// underlying type.
            /// </summary>
            public const PKCS11ReturnCode FUNCTION_NOT_SUPPORTED = unchecked((PKCS11ReturnCode)0x800003EE);
            /// <summary>
            /// This code is compared against in the search and delete methods but never produced in
            /// this file; it arrives from enumeration.
            /// </summary>
            public const PKCS11ReturnCode SMARTCARD_NO_CONTAINERS = unchecked((PKCS11ReturnCode)0x800003EF);
            public const PKCS11ReturnCode VALUE_CONVERSION_FAILED = unchecked((PKCS11ReturnCode)0x800003F1);
            public const PKCS11ReturnCode CONTENT_ASSOCOBJ_MISSING = unchecked((PKCS11ReturnCode)0x800003F2);
            public const PKCS11ReturnCode CONTENT_ENTRY_NOT_PRESENT = unchecked((PKCS11ReturnCode)0x800003F3);
            public const PKCS11ReturnCode CONTENT_MGMT_NO_SPACE_AVAIL = unchecked((PKCS11ReturnCode)0x800003F8);
            /// <summary>
            /// Returned by OnFilterAssociationID for the two reserved container names.
            /// </summary>
            public const PKCS11ReturnCode ASSOCIATIONID_SKIPPED = unchecked((PKCS11ReturnCode)0x800003FA);
        }
    }
}
