/*
 * An abstract base for card content processors that store key containers on a PKCS#11 token.
 * InitializeProcessor loads and initializes the module into PKCS11WrapperInstance, and
 * UninitializeProcessor finalizes it. Subclasses supply the hooks: attribute templates,
 * association references, filters and post-create steps. The base methods drive the Cryptoki calls
 * in a fixed order: generating an RSA key pair, creating the container data object, importing a
 * certificate, and rebuilding a content entry from a data object plus its matching public key,
 * private key and certificate. Hooks allocate templates in unmanaged memory, and a finally block
 * frees them with PKCS11CKAUtils.destroyAttributes. Failures inside these methods are thrown as
 * exceptions, then logged and turned into return codes by logException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using HSPKCS11Utils;
using HSPKCS11Wrapper;
using HSUtils;
using HSWinSCard;
using NLog;
using SmartCardInfo;

namespace HSSCProc
{
    /// <summary>
    /// Re-establishes the Cryptoki session of a token.
    /// </summary>
    public delegate PKCS11ReturnCode OnUpdateCryptokiSessionDelegate(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, ref uint session);

    /// <summary>
    /// Card content processor framework: key containers (a CKO_DATA object whose CKA_LABEL is the association ID)
    /// joined by an association reference to an RSA key pair and an X.509 certificate. Vendor processors fill the hooks.
    /// </summary>
    public abstract class P11CSPKeyContainerProcessor
    {
        /// <summary>
        /// The PKCS#11 module loaded by InitializeProcessor.
        /// </summary>
        public PKCS11Wrapper PKCS11WrapperInstance { get; private set; }

        /// <summary>
        /// Called by the host to (re)open its session with the token.
        /// </summary>
        public OnUpdateCryptokiSessionDelegate OnUpdateCryptokiSessionEvent;

        #region Hooks
        /// <summary>
        /// In the code shown here, this is only used to render an association ID inside
        /// ImportX509Certificate's error message.
        /// </summary>
        public abstract string AssociationIDString(byte[] associationID);
        public abstract PKCS11ReturnCode OnGetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, out IAppletInfo outAppletInfo);
        public abstract PKCS11ReturnCode OnSetActiveApplet(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, IAppletInfo AppletInfo);
        public abstract PKCS11ReturnCode OnGetSerialNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, out string outSerialNo);
        /// <summary>
        /// Two overloads with the same inputs; the second also hands back the public key encoding
        /// through outASN1PublicKey.
        /// </summary>
        public abstract PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID,
                                                                          P11ContentEntryKeyDetails keyPairDetails, List<IP11CardContentEntry> existingKeyContainers,
                                                                          out uint outPublicKeyHandle, out uint outPrivateKeyHandle);
        public abstract PKCS11ReturnCode OnProcessCreateAssociatedKeyPair(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID,
                                                                          P11ContentEntryKeyDetails keyPairDetails, List<IP11CardContentEntry> existingKeyContainers,
                                                                          out uint outPublicKeyHandle, out uint outPrivateKeyHandle, out byte[] outASN1PublicKey);
        /// <summary>
        /// ImportX509Certificate calls this to get the reference of the container it found. That
        /// reference becomes the certificate's association value.
        /// </summary>
        public abstract PKCS11ReturnCode GetAssociationReference(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID,
                                                                 IP11CardContentEntry keyContainer, out byte[] outAssociationReference);
        /// <summary>
        /// processCSPKeyContainer passes the data object's CKA_LABEL here. ASSOCIATIONID_SKIPPED
        /// makes the object count as not present, and any other non-OK code is an error.
        /// </summary>
        public abstract PKCS11ReturnCode OnFilterAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, byte[] associationID);
        /// <summary>
        /// Receives the container's label as associationID. The reference it returns is handed to
        /// OnFindAssocObject for each candidate key and certificate.
        /// </summary>
        public abstract PKCS11ReturnCode GetAssociationReferenceForContentEntryObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID,
                                                                                      ref PKCS11ObjectContainer objCont, out byte[] outAssociationReference);
        /// <summary>
        /// Called once for each enumerated object of one class, with the container's association
        /// reference. It decides through addObject whether the object is collected, and it may
        /// change the enumeration result.
        /// </summary>
        public abstract PKCS11ReturnCode OnFindAssocObject(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] reference,
                                                           ref PKCS11ObjectContainer objCont, ref bool addObject, ref P11ObjectDetectedResult result);
        /// <summary>
        /// Reached through AppletHasSpaceAvailable with the key containers already on the card.
        /// </summary>
        public abstract PKCS11ReturnCode OnAppletHasSpaceAvailable(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, List<IP11CardContentEntry> existingKeyContainers);
        /// <summary>
        /// CreateCyptoKeyContainer calls this with its containerEntryID as the associationReference
        /// argument. The returned template is freed by the caller.
        /// </summary>
        public abstract PKCS11ReturnCode onCreatePopulatedKeyContainerTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID,
                                                                               byte[] associationReference, out CK_ATTRIBUTE?[] outKeyContainerTemplate);
        /// <summary>
        /// CreateRSAKeyPairAndAssociateWithContentEntry passes its association reference in the
        /// associationID parameter of both key template hooks.
        /// </summary>
        public abstract PKCS11ReturnCode OnCreatePopulatedRSAPublicKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID,
                                                                               out CK_ATTRIBUTE?[] outPublicKeyTemplate);
        public abstract PKCS11ReturnCode OnCreatePopulatedRSAPrivateKeyTemplate(P11TokenDetails tokenDetails, P11ContentEntryKeyDetails keyPairDetails, byte[] associationID,
                                                                                out CK_ATTRIBUTE?[] outPrivateKeyTemplate);
        /// <summary>
        /// Receives the association reference, not the association ID, as association.
        /// </summary>
        public abstract PKCS11ReturnCode OnCreatePopulatedX509CertificateTemplate(byte[] ASN1CertData, byte[] association, out CK_ATTRIBUTE?[] outX509CertTemplate);
        /// <summary>
        /// Runs after C_CreateObject succeeds, with the new handle and the container entry ID. Its
        /// outAssociationID becomes CreateCyptoKeyContainer's outAssociationReference, and its
        /// return code becomes that method's result.
        /// </summary>
        public abstract PKCS11ReturnCode onKeyContainerObjectCreated(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID,
                                                                     uint keyContainerHandle, byte[] associationReference, out byte[] outAssociationID);
        /// <summary>
        /// May replace the association ID by reference. ImportX509Certificate then passes the
        /// replaced value on to OnImportCompleted.
        /// </summary>
        public abstract PKCS11ReturnCode OnBeforeImport(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, IP11CardContentEntry contEntry,
                                                        byte[] associationReference, ref byte[] assoicationID);
        /// <summary>
        /// Gets the certificate template while its unmanaged values are still allocated;
        /// ImportX509Certificate frees them only afterwards.
        /// </summary>
        public abstract PKCS11ReturnCode OnImportCompleted(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID,
                                                           byte[] ASN1Data, ref CK_ATTRIBUTE?[] X509CertTemplate);
        public abstract PKCS11ReturnCode OnDeleteAllAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession);
        public abstract PKCS11ReturnCode OnDeleteAssociatedCardContentByAssociationID(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession,
                                                                                      byte[] associationID, bool partial);
        public abstract PKCS11ReturnCode OnVerifySmartCardPin(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, CK_USER_TYPE userType,
                                                              string pinNumber, ref int retries);
        public abstract PKCS11ReturnCode OnChangeUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldPin, string newPin);
        public abstract PKCS11ReturnCode OnChangeAdminPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string oldAdminPin, string newAdminPin);
        public abstract PKCS11ReturnCode OnUnblockUserPinNumber(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, string adminPin, string newUserPin);
        public abstract PKCS11ReturnCode OnSearchForAssociatedCardContentEntries(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint hSession, byte[] associationID,
                                                                                 P11CONTENTSRCH searchCriteria, ref List<IP11CardContentEntry> contentEntries);
        #endregion

        /// <summary>
        /// Loads and initializes the PKCS#11 module named by the 'P11LibraryPath' argument.
        /// </summary>
        public virtual CommonReturnCode InitializeProcessor(Dictionary<string, string> initArguments)
        {
            // Ok is returned only when the module was loaded and C_Initialize succeeded.
            CommonReturnCode returnCode = CommonReturnCode.Ok;
            string libraryPath = null;

            try
            {
                // A null dictionary, a missing key, or an empty or whitespace path all give
                // ErrBadArguments.
                if ((initArguments == null) || !initArguments.TryGetValue("P11LibraryPath", out libraryPath) || string.IsNullOrWhiteSpace(libraryPath))
                    throw new CommonException("The 'P11LibraryPath' argument is missing", CommonReturnCode.ErrBadArguments);

                // Constructing the wrapper may throw, for example when the library cannot be
                // loaded. The catch below then maps that to ErrGeneral.
                var wrapper = new PKCS11Wrapper(libraryPath);
                PKCS11ReturnCode p11ReturnCode = wrapper.C_Initialize(null);
                if (p11ReturnCode != PKCS11ReturnCode.CKR_OK)
                    throw new CommonException("C_Initialize failed with " + p11ReturnCode, CommonReturnCode.ErrGeneral);
                // Set only after C_Initialize succeeds, so a failed call leaves any earlier
                // instance in place.
                PKCS11WrapperInstance = wrapper;
            }
            catch (Exception ex)
            {
                // A CommonException keeps its own code; any other exception becomes ErrGeneral.
                returnCode = (ex as CommonException)?.returnCode ?? CommonReturnCode.ErrGeneral;
                LogManager.GetCurrentClassLogger()?.Error("Loading the PKCS#11 module '" + libraryPath + "' failed - " + ex.Message);
            }
            return returnCode;
        }

        /// <summary>
        /// Finalizes the PKCS#11 module.
        /// </summary>
        public virtual CommonReturnCode UninitializeProcessor()
        {
            // With no module loaded, the call counts as CKR_OK and the method reports Success.
            PKCS11ReturnCode returnCode = PKCS11WrapperInstance?.C_Finalize(IntPtr.Zero) ?? PKCS11ReturnCode.CKR_OK;
            if (returnCode != PKCS11ReturnCode.CKR_OK)
            {
                LogManager.GetCurrentClassLogger()?.Error("C_Finalize failed with " + returnCode);
                // The instance is kept on failure, so UninitializeProcessor can be called again.
                return CommonReturnCode.ErrGeneral;
            }
            PKCS11WrapperInstance = null;
            return CommonReturnCode.Success;
        }

        /// <summary>
        /// Thin protected entry point, so subclasses reach the space check through one method.
        /// </summary>
        protected PKCS11ReturnCode AppletHasSpaceAvailable(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, List<IP11CardContentEntry> existingKeyContainers)
        {
            return OnAppletHasSpaceAvailable(wrapper, tokenDetails, existingKeyContainers);
        }

        /// <summary>
        /// Generates an RSA key pair whose CKA_ID is the association reference and hands back its DER (PKCS#1) public key.
        /// </summary>
        protected PKCS11ReturnCode CreateRSAKeyPairAndAssociateWithContentEntry(PKCS11Wrapper wrapper,
                                                                                 P11TokenDetails tokenDetails,
                                                                                 uint session,
                                                                                 P11ContentEntryKeyDetails keyPairDetails,
                                                                                 byte[] associationReference,
                                                                                 out uint outPublicKeyHandle,
                                                                                 out uint outPrivateKeyHandle,
                                                                                 out byte[] outASN1PublicKey)
        {
            // Both out handles and the key stay 0/null unless every step, including the public key
            // export, succeeds.
            PKCS11ReturnCode returnCode;
            CK_ATTRIBUTE?[] publicKeyTemplate = null;
            CK_ATTRIBUTE?[] privateKeyTemplate = null;
            uint publicKeyHandle = 0, privateKeyHandle = 0;

            outPublicKeyHandle = 0;
            outPrivateKeyHandle = 0;
            outASN1PublicKey = null;
            try
            {
                // tokenDetails and associationReference are not checked here; they go to the
                // template hooks as given.
                if ((wrapper == null) || (keyPairDetails == null))
                    throw new PKCS11Exception("One or more calling arguments is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                // The association reference is passed in the hooks' associationID slot, which lets
                // them set the keys' CKA_ID to it.
                if ((returnCode = OnCreatePopulatedRSAPublicKeyTemplate(tokenDetails, keyPairDetails, associationReference, out publicKeyTemplate)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("OnCreatePopulatedRSAPublicKeyTemplate failed", returnCode);
                if ((returnCode = OnCreatePopulatedRSAPrivateKeyTemplate(tokenDetails, keyPairDetails, associationReference, out privateKeyTemplate)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("OnCreatePopulatedRSAPrivateKeyTemplate failed", returnCode);

                // Null template slots are dropped, and the lengths passed to C_GenerateKeyPair are
                // taken from the compacted arrays.
                CK_ATTRIBUTE[] publicKeyAttributes = presentAttributes(publicKeyTemplate);
                CK_ATTRIBUTE[] privateKeyAttributes = presentAttributes(privateKeyTemplate);
                returnCode = wrapper.C_GenerateKeyPair(session, publicKeyAttributes, (uint)publicKeyAttributes.Length, privateKeyAttributes, (uint)privateKeyAttributes.Length,
                                                       ref publicKeyHandle, ref privateKeyHandle);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("C_GenerateKeyPair failed", returnCode);

                // Both values are read back from the token rather than from the templates, so the
                // exported key matches what was actually generated.
                var publicKey = new PKCS11ObjectContainer(wrapper, session, publicKeyHandle);
                var rsaParameters = new RSAParameters { Modulus = publicKey.getAttributeValue(CK_ATTRIBUTE_TYPE.CKA_MODULUS), Exponent = publicKey.getAttributeValue(CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT) };
                if ((rsaParameters.Modulus == null) || (rsaParameters.Exponent == null))
                    throw new PKCS11Exception("The public key's modulus or exponent can not be read", PKCS11ReturnCode.VALUE_CONVERSION_FAILED);
                // ExportRSAPublicKey writes the PKCS#1 RSAPublicKey structure (modulus and public
                // exponent) in DER.
                using (RSA rsa = RSA.Create(rsaParameters))
                    outASN1PublicKey = rsa.ExportRSAPublicKey();

                outPublicKeyHandle = publicKeyHandle;
                outPrivateKeyHandle = privateKeyHandle;
            }
            catch (Exception ex)
            {
                returnCode = logException(ex);
            }
            finally
            {
                // Runs on success and on every failure path. destroyAttributes leaves a null
                // template alone, which covers a hook that failed before it allocated one.
                PKCS11CKAUtils.destroyAttributes(ref publicKeyTemplate);
                PKCS11CKAUtils.destroyAttributes(ref privateKeyTemplate);
            }
            return returnCode;
        }

        /// <summary>
        /// Creates the key container object: CKA_LABEL the association ID, CKA_VALUE the encoded container entry ID.
        /// </summary>
        protected PKCS11ReturnCode CreateCyptoKeyContainer(PKCS11Wrapper wrapper,
                                                           P11TokenDetails tokenDetails,
                                                           uint session,
                                                           byte[] associationID,
                                                           P11ContentEntryKeyDetails keyPairDetails,
                                                           byte[] containerEntryID,
                                                           List<IP11CardContentEntry> existingKeyContainers,
                                                           out byte[] outAssociationReference)
        {
            // The result is the status of the last step reached: a hook, C_CreateObject, or
            // onKeyContainerObjectCreated.
            PKCS11ReturnCode returnCode;
            CK_ATTRIBUTE?[] containerTemplate = null;
            uint containerHandle = 0;

            outAssociationReference = null;
            try
            {
                if (wrapper == null)
                    throw new PKCS11Exception("PKCS11 Wrapper Object is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);
                // The container entry ID goes into the hook's associationReference parameter. Per
                // the summary it ends up encoded in CKA_VALUE, and CKA_LABEL holds the association
                // ID.
                if ((returnCode = onCreatePopulatedKeyContainerTemplate(tokenDetails, keyPairDetails, associationID, containerEntryID, out containerTemplate)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("onCreatePopulatedKeyContainerTemplate failed", returnCode);

                CK_ATTRIBUTE[] containerAttributes = presentAttributes(containerTemplate);
                if ((returnCode = wrapper.C_CreateObject(session, containerAttributes, (uint)containerAttributes.Length, ref containerHandle)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("C_CreateObject failed", returnCode);

                // No new exception is raised here, so a failing post-create hook still returns its
                // own code, after the object has been created on the token.
                returnCode = onKeyContainerObjectCreated(wrapper, tokenDetails, session, associationID, containerHandle, containerEntryID, out outAssociationReference);
            }
            catch (Exception ex)
            {
                returnCode = logException(ex);
            }
            finally
            {
                PKCS11CKAUtils.destroyAttributes(ref containerTemplate);
            }
            return returnCode;
        }

        /// <summary>
        /// Turns one CKO_DATA object into a content entry when its association ID (CKA_LABEL) matches the search, joined with
        /// the public key, private key and certificate that OnFindAssocObject accepts.
        /// </summary>
        /// <returns>CKR_OK with the entry; CONTENT_ENTRY_NOT_PRESENT when the object is skipped or does not match; else an error</returns>
        protected PKCS11ReturnCode processCSPKeyContainer(PKCS11Wrapper wrapper,
                                                          P11TokenDetails tokenDetails,
                                                          uint session,
                                                          ref PKCS11ObjectContainer dataObject,
                                                          byte[] associationID,
                                                          P11CONTENTSRCH searchCriteria,
                                                          ref IP11CardContentEntry contentEntry,
                                                          ref P11ObjectDetectedResult result)
        {
            // contentEntry and result are only written on the success path; early returns leave
            // them as the caller passed them.
            PKCS11ReturnCode returnCode;
            byte[] associationReference;
            // Slot 0 holds the public key, slot 1 the private key and slot 2 the certificate, in
            // the same order as classes below.
            var objects = new PKCS11ObjectContainer[3];

            try
            {
                if ((wrapper == null) || (dataObject == null))
                    throw new PKCS11Exception("One or more calling arguments is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // A data object without a label is treated as having an empty association ID.
                byte[] label = dataObject.getAttributeValue(CK_ATTRIBUTE_TYPE.CKA_LABEL) ?? new byte[0];
                returnCode = OnFilterAssociationID(wrapper, tokenDetails, label);
                if (returnCode == PKCS11ReturnCode.ASSOCIATIONID_SKIPPED)
                    return PKCS11ReturnCode.CONTENT_ENTRY_NOT_PRESENT;
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("OnFilterAssociationID failed", returnCode);

                // In partial mode only the label's first associationID.Length bytes are compared.
                // For example, ID {0x41,0x42} matches label {0x41,0x42,0x43}, but not label
                // {0x41}, since Take then yields one byte. A null associationID matches every
                // label.
                bool partial = searchCriteria.HasFlag(P11CONTENTSRCH.PARTIAL_ID_LABEL_COMPLETE_SET);
                if ((associationID != null) && !(partial ? label.Take(associationID.Length) : label).SequenceEqual(associationID))
                    return PKCS11ReturnCode.CONTENT_ENTRY_NOT_PRESENT;

                // The object's own label, not the searched ID, is used to derive the association
                // reference.
                if ((returnCode = GetAssociationReferenceForContentEntryObject(wrapper, tokenDetails, session, label, ref dataObject, out associationReference)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("GetAssociationReferenceForContentEntryObject failed", returnCode);

                // Each class is enumerated separately, and the lambda binds the association
                // reference so OnFindAssocObject can test each object against it.
                CK_OBJECT[] classes = { CK_OBJECT.CKO_PUBLIC_KEY, CK_OBJECT.CKO_PRIVATE_KEY, CK_OBJECT.CKO_CERTIFICATE };
                for (int i = 0; i < classes.Length; i++)
                {
                    List<PKCS11ObjectContainer> found = null;
                    returnCode = PKCS11Utilities.enumerateCardContent(wrapper, tokenDetails, session, new[] { classes[i] }, P11ENUMERATE.CONTENT_CREATE_OBJECT_MAP,
                        (PKCS11Wrapper w, P11TokenDetails d, uint s, ref PKCS11ObjectContainer o, ref bool add, ref P11ObjectDetectedResult r) =>
                            OnFindAssocObject(w, d, s, associationReference, ref o, ref add, ref r), ref found);
                    // Missing containers and missing associated objects are tolerated; that slot
                    // just stays null.
                    if ((returnCode != PKCS11ReturnCode.CKR_OK) && (returnCode != PKCS11ReturnCode.SMARTCARD_NO_CONTAINERS) && (returnCode != PKCS11ReturnCode.CONTENT_ASSOCOBJ_MISSING))
                        throw new PKCS11Exception("Searching the objects associated with the key container failed", returnCode);
                    // When several objects are accepted, only the first one returned is kept.
                    objects[i] = found?.FirstOrDefault();
                }

                // A public key without a matching private key, or the reverse, sets neither key
                // pair flag.
                P11ContentEntryFlags flags = 0;
                if ((objects[0] != null) && (objects[1] != null))
                {
                    flags |= P11ContentEntryFlags.P11CONT_KEYPAIR_PRESENT;
                    // The key pair belongs together when both keys have the same modulus.
                    byte[] modulus = objects[0].getAttributeValue(CK_ATTRIBUTE_TYPE.CKA_MODULUS);
                    // Without COMPLETE_CONTENT_VERIFY, a present pair is marked valid without
                    // comparison. With it, an unreadable public modulus, or a private modulus that
                    // differs or is missing (compared as empty), leaves VALID clear.
                    if (!searchCriteria.HasFlag(P11CONTENTSRCH.COMPLETE_CONTENT_VERIFY) ||
                        ((modulus != null) && modulus.SequenceEqual(objects[1].getAttributeValue(CK_ATTRIBUTE_TYPE.CKA_MODULUS) ?? new byte[0])))
                        flags |= P11ContentEntryFlags.P11CONT_KEYPAIR_VALID;
                }
                if (objects[2] != null)
                    flags |= P11ContentEntryFlags.P11CONT_X509CERT_PRESENT;

                contentEntry = new P11CardContentEntry
                {
                    associationID = label,
                    associationReference = associationReference,
                    contentFlags = flags,
                    containerObject = dataObject,
                    publicKeyObject = objects[0],
                    privateKeyObject = objects[1],
                    certificateObject = objects[2]
                };
                // Masking with OBJECT_COMPLETE makes this true only when SINGLE_ENTRY is set and
                // TOUCH_EVERY_CONTENT is clear. For example, 0x21 masks to 0x20 and stops, while
                // 0x31 masks to 0x30 and does not.
                if ((searchCriteria & P11CONTENTSRCH.OBJECT_COMPLETE) == P11CONTENTSRCH.SINGLE_ENTRY)
                    result = P11ObjectDetectedResult.OBJDETECTED_STOP;
                // Overwrites any tolerated non-OK status left over from the enumeration loop.
                returnCode = PKCS11ReturnCode.CKR_OK;
            }
            catch (Exception ex)
            {
                returnCode = logException(ex);
            }
            return returnCode;
        }

        /// <summary>
        /// Imports a DER encoded X.509 certificate into the key container with the association ID: the certificate's
        /// CKA_ID is the container's association reference.
        /// </summary>
        public PKCS11ReturnCode ImportX509Certificate(PKCS11Wrapper wrapper, P11TokenDetails tokenDetails, uint session, byte[] associationID, byte[] ASN1CertData)
        {
            // The certificate's CKA_ID is the container's association reference, so
            // processCSPKeyContainer can later find it through OnFindAssocObject.
            PKCS11ReturnCode returnCode;
            CK_ATTRIBUTE?[] certificateTemplate = null;
            IP11CardContentEntry keyContainer;
            byte[] associationReference;
            uint certificateHandle = 0;

            try
            {
                if ((wrapper == null) || (associationID == null) || (ASN1CertData == null))
                    throw new PKCS11Exception("One or more calling arguments is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // A new handler is built and bound to this processor for each import, and it is
                // used to look up the first content entry with this association ID.
                var keyContainers = new P11CSPKeyContainerHandler();
                if ((returnCode = keyContainers.Initialize(this)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to initialize P11 CSP Key Container handler", returnCode);
                if ((returnCode = keyContainers.GetFirstAssociatedCardContentEntryByAssociationID(wrapper, tokenDetails, session, associationID, false, out keyContainer)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("No key container '" + AssociationIDString(associationID) + "'", returnCode);
                // The reference is requested for the container that was found, which must exist
                // before any certificate object is created.
                if ((returnCode = GetAssociationReference(wrapper, tokenDetails, session, associationID, keyContainer, out associationReference)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("GetAssociationReference failed", returnCode);
                // This runs before the template is built, so a failure here means nothing is
                // written to the token.
                if ((returnCode = OnBeforeImport(wrapper, tokenDetails, session, keyContainer, associationReference, ref associationID)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("OnBeforeImport failed", returnCode);
                if ((returnCode = OnCreatePopulatedX509CertificateTemplate(ASN1CertData, associationReference, out certificateTemplate)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("OnCreatePopulatedX509CertificateTemplate failed", returnCode);

                CK_ATTRIBUTE[] certificateAttributes = presentAttributes(certificateTemplate);
                if ((returnCode = wrapper.C_CreateObject(session, certificateAttributes, (uint)certificateAttributes.Length, ref certificateHandle)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("C_CreateObject failed", returnCode);

                // The certificate object already exists at this point; the completion hook's
                // return code becomes the method result.
                returnCode = OnImportCompleted(wrapper, tokenDetails, session, associationID, ASN1CertData, ref certificateTemplate);
            }
            catch (Exception ex)
            {
                returnCode = logException(ex);
            }
            finally
            {
                // Frees the template after OnImportCompleted has used it, and on every failure
                // path.
                PKCS11CKAUtils.destroyAttributes(ref certificateTemplate);
            }
            return returnCode;
        }

        /// <summary>
        /// The certificate's subject common name.
        /// </summary>
        protected PKCS11ReturnCode DefaultCreateCertificateLabel(byte[] ASN1CertData, out string outLabel)
        {
            outLabel = null;
            try
            {
                // X509CertificateLoader parses the DER certificate. A parse failure is caught
                // below.
                using (X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(ASN1CertData))
                    outLabel = certificate.GetNameInfo(X509NameType.SimpleName, false);
                return PKCS11ReturnCode.CKR_OK;
            }
            catch (Exception ex)
            {
                // Any read failure is reported as CKR_DATA_INVALID, with the exception's message
                // included in the log.
                return logException(new PKCS11Exception("The certificate can not be read - " + ex.Message, PKCS11ReturnCode.CKR_DATA_INVALID));
            }
        }

        /// <summary>
        /// Template of an X.509 certificate object on the token; the caller frees it with PKCS11CKAUtils.destroyAttributes.
        /// </summary>
        protected PKCS11ReturnCode DefaultCreatePopulatedX509CertificateTemplate(byte[] ASN1CertData, string label, byte[] association, out CK_ATTRIBUTE?[] outX509CertTemplate)
        {
            // The seven slots are filled in fixed order: class, certificate type, token flag,
            // label, ID, subject and value.
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            CK_ATTRIBUTE?[] template = new CK_ATTRIBUTE?[7];

            outX509CertTemplate = null;
            try
            {
                byte[] subject;
                // The certificate is parsed only to get the DER-encoded subject name for
                // CKA_SUBJECT. A parse failure is not a PKCS11Exception, so it ends as
                // CKR_GENERAL_ERROR.
                using (X509Certificate2 certificate = X509CertificateLoader.LoadCertificate(ASN1CertData))
                    subject = certificate.SubjectName.RawData;

                // All seven attributes are attempted even after one fails. A null association or
                // certificate gives CKR_ARGUMENTS_BAD and leaves that slot null.
                PKCS11ReturnCode[] results =
                {
                    PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_CLASS, (uint)CK_OBJECT.CKO_CERTIFICATE, out template[0]),
                    PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_CERTIFICATE_TYPE, 0u /* CKC_X_509 */, out template[1]),
                    PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_TOKEN, true, out template[2]),
                    PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_LABEL, System.Text.Encoding.UTF8.GetBytes(label ?? string.Empty), out template[3]),
                    PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_ID, association, out template[4]),
                    PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_SUBJECT, subject, out template[5]),
                    PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_VALUE, ASN1CertData, out template[6])
                };
                // Reports the first non-OK code in template order.
                if ((returnCode = results.FirstOrDefault(r => r != PKCS11ReturnCode.CKR_OK)) != PKCS11ReturnCode.CKR_OK)
                    throw new PKCS11Exception("Failed to create the certificate template", returnCode);
                outX509CertTemplate = template;
            }
            catch (Exception ex)
            {
                // Frees whatever slots were allocated before the failure; outX509CertTemplate
                // stays null, so the caller has nothing to free.
                PKCS11CKAUtils.destroyAttributes(ref template);
                returnCode = logException(ex);
            }
            return returnCode;
        }

        /// <summary>
        /// Maps the card's (PC/SC) result codes to PKCS#11 return codes.
        /// </summary>
        protected PKCS11ReturnCode SCardReturnCodeToPKCS11ReturnCode(SCardFunctionReturnCodes returnCode)
        {
            switch (returnCode)
            {
                case SCardFunctionReturnCodes.SCARDFUNCTION_OK: return PKCS11ReturnCode.CKR_OK;
                case SCardFunctionReturnCodes.SCARDFUNCTION_WRONG_PIN: return PKCS11ReturnCode.CKR_PIN_INCORRECT;
                case SCardFunctionReturnCodes.SCARDFUNCTION_PIN_BLOCKED: return PKCS11ReturnCode.CKR_PIN_LOCKED;
                case SCardFunctionReturnCodes.SCARDFUNCTION_NO_SMARTCARD: return PKCS11ReturnCode.CKR_TOKEN_NOT_PRESENT;
                case SCardFunctionReturnCodes.SCARDFUNCTION_INVALID_PARAMETER: return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
                // Any PC/SC code not listed above, including new ones, becomes CKR_DEVICE_ERROR.
                default: return PKCS11ReturnCode.CKR_DEVICE_ERROR;
            }
        }

        /// <summary>
        /// The struct copies share the unmanaged value pointers, so the template still owns that
        /// memory and is freed later. For example, seven slots with one null give six attributes. A
        /// null template makes the LINQ call throw, and the callers' catch blocks turn that into
        /// CKR_GENERAL_ERROR.
        /// </summary>
        private static CK_ATTRIBUTE[] presentAttributes(CK_ATTRIBUTE?[] template)
        {
            return template.Where(a => a != null).Select(a => a.Value).ToArray();
        }

        private static PKCS11ReturnCode logException(Exception ex)
        {
            // A PKCS11Exception keeps its own code; every other exception becomes
            // CKR_GENERAL_ERROR, and the log prefix tells the two apart.
            PKCS11ReturnCode returnCode = (ex as PKCS11Exception)?.returnCode ?? PKCS11ReturnCode.CKR_GENERAL_ERROR;
            LogManager.GetCurrentClassLogger()?.Error(((ex is PKCS11Exception) ? "PKCS#11 Exception Occurred - " : "Exception Occurred - ") + ex.Message);
            return returnCode;
        }
    }
}
