/*
 * Finds a single key container by association ID by handing the search to the processor given to
 * Initialize. Initialize must first run with a non-null processor; until then every lookup returns
 * CKR_GENERAL_ERROR.
 */
using System.Collections.Generic;
using HSPKCS11Utils;
using HSPKCS11Wrapper;

namespace HSSCProc
{
    /// <summary>
    /// Looks up key containers through a processor's search.
    /// </summary>
    public class P11CSPKeyContainerHandler
    {
        private P11CSPKeyContainerProcessor _processor;

        public PKCS11ReturnCode Initialize(P11CSPKeyContainerProcessor processor)
        {
            _processor = processor;
            // A null processor is still stored, so lookups stay unavailable until Initialize is
            // called again with one.
            return (processor == null) ? PKCS11ReturnCode.CKR_ARGUMENTS_BAD : PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>
        /// The first key container whose association ID matches, whole or (partial) as a prefix.
        /// </summary>
        public PKCS11ReturnCode GetFirstAssociatedCardContentEntryByAssociationID(PKCS11Wrapper wrapper,
                                                                                  P11TokenDetails tokenDetails,
                                                                                  uint session,
                                                                                  byte[] associationID,
                                                                                  bool partial,
                                                                                  out IP11CardContentEntry outContentEntry)
        {
            List<IP11CardContentEntry> contentEntries = null;

            outContentEntry = null;
            if (_processor == null)
                return PKCS11ReturnCode.CKR_GENERAL_ERROR;
            // Only the ID-matching flag depends on partial; SINGLE_ENTRY and
            // COMPLETE_CONTENT_VERIFY are added in both cases.
            PKCS11ReturnCode returnCode = _processor.OnSearchForAssociatedCardContentEntries(wrapper, tokenDetails, session, associationID,
                (partial ? P11CONTENTSRCH.PARTIAL_ID_LABEL_COMPLETE_SET : P11CONTENTSRCH.ID_LABEL_COMPLETE_SET) | P11CONTENTSRCH.SINGLE_ENTRY | P11CONTENTSRCH.COMPLETE_CONTENT_VERIFY,
                ref contentEntries);
            // A successful search that added nothing becomes CONTENT_ENTRY_NOT_PRESENT, so CKR_OK
            // always comes with an entry. Search errors pass through unchanged, with
            // outContentEntry null.
            if ((returnCode == PKCS11ReturnCode.CKR_OK) && ((contentEntries == null) || (contentEntries.Count == 0)))
                returnCode = PKCS11ReturnCode.CONTENT_ENTRY_NOT_PRESENT;
            if (returnCode == PKCS11ReturnCode.CKR_OK)
                outContentEntry = contentEntries[0];
            return returnCode;
        }
    }
}
