/*
 * Enumerates a token's objects by class. enumerateCardContent first collects handles with
 * findObjectsOfClass, one find operation per class. It then wraps each handle in a
 * PKCS11ObjectContainer and lets the caller's delegate decide whether to keep it and whether to
 * stop. Errors from the searches or the delegate are thrown as PKCS11Exception and turned back
 * into a return code in one catch, which also logs the message through NLog. findObjectsOfClass
 * ends each find operation it started with C_FindObjectsFinal, so the next class search on the
 * same session can begin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HSPKCS11Wrapper;
using NLog;

namespace HSPKCS11Utils
{
    public enum P11ENUMERATE
    {
        /// <summary>
        /// Read each object's attributes into a PKCS11ObjectContainer.
        /// </summary>
        CONTENT_CREATE_OBJECT_MAP
    }

    /// <summary>
    /// Set by the delegate. CONTINUE moves on to the next object, while STOP and COMPLETE both end
    /// the loop right after the current object; the loop treats the two the same.
    /// </summary>
    public enum P11ObjectDetectedResult
    {
        OBJDETECTED_CONTINUE,
        OBJDETECTED_STOP,
        OBJDETECTED_COMPLETE
    }

    /// <summary>
    /// The delegate receives the container by ref and sets addObject to keep it. Returning
    /// CONTENT_ASSOCOBJ_MISSING marks the object as not matching, and any code other than that or
    /// CKR_OK aborts the enumeration.
    /// </summary>
    public delegate PKCS11ReturnCode onObjectDetectedExDelegate(PKCS11Wrapper wrapper,
                                                                P11TokenDetails tokenDetails,
                                                                uint session,
                                                                ref PKCS11ObjectContainer objCont,
                                                                ref bool addObject,
                                                                ref P11ObjectDetectedResult result);

    public static class PKCS11Utilities
    {
        /// <summary>
        /// Finds the token's objects of the given classes and hands each one to the delegate, which may add it to
        /// the list and may end the enumeration (OBJDETECTED_STOP or OBJDETECTED_COMPLETE).
        /// </summary>
        /// <returns>SMARTCARD_NO_CONTAINERS when there is no such object; CONTENT_ASSOCOBJ_MISSING when the delegate
        /// passed over every object with that code; the first other error of the delegate; else CKR_OK</returns>
        public static PKCS11ReturnCode enumerateCardContent(PKCS11Wrapper wrapper,
                                                            P11TokenDetails tokenDetails,
                                                            uint session,
                                                            CK_OBJECT[] objectClasses,
                                                            P11ENUMERATE enumerateMode,
                                                            onObjectDetectedExDelegate onObjectDetected,
                                                            ref List<PKCS11ObjectContainer> objects)
        {
            PKCS11ReturnCode returnCode = PKCS11ReturnCode.CKR_OK;
            var handles = new List<uint>();

            try
            {
                // tokenDetails and objects may be null; only these three arguments are required.
                if ((wrapper == null) || (objectClasses == null) || (onObjectDetected == null))
                    throw new PKCS11Exception("One or more calling arguments is invalid", PKCS11ReturnCode.CKR_ARGUMENTS_BAD);

                // Handles from all classes go into one list, in class order. A failed class search
                // aborts with that search's code.
                foreach (CK_OBJECT objectClass in objectClasses)
                {
                    returnCode = findObjectsOfClass(wrapper, session, objectClass, handles);
                    if (returnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("Searching the token's objects failed", returnCode);
                }
                // When no class yields an object, objects is left as it was passed in.
                if (handles.Count == 0)
                    return PKCS11ReturnCode.SMARTCARD_NO_CONTAINERS;

                // detected counts only objects handed to the delegate, so an early stop compares
                // missing against the objects seen so far. For example, with three objects, if the
                // first two return CONTENT_ASSOCOBJ_MISSING and the second sets STOP, then
                // detected is 2, missing is 2, and the result is CONTENT_ASSOCOBJ_MISSING.
                int detected = 0, missing = 0;
                foreach (uint handle in handles)
                {
                    var objCont = new PKCS11ObjectContainer(wrapper, session, handle);
                    bool addObject = false;
                    P11ObjectDetectedResult result = P11ObjectDetectedResult.OBJDETECTED_CONTINUE;

                    detected++;
                    returnCode = onObjectDetected(wrapper, tokenDetails, session, ref objCont, ref addObject, ref result);
                    if (returnCode == PKCS11ReturnCode.CONTENT_ASSOCOBJ_MISSING)
                        missing++;
                    else if (returnCode != PKCS11ReturnCode.CKR_OK)
                        throw new PKCS11Exception("The object detected handler failed", returnCode);
                    // An object is kept even when the delegate returned CONTENT_ASSOCOBJ_MISSING.
                    // The list is created on the first kept object, so if none is kept, a null
                    // list stays null.
                    if (addObject)
                        (objects ??= new List<PKCS11ObjectContainer>()).Add(objCont);
                    // Checked after the add, so the object that ends the loop can still be kept.
                    if (result != P11ObjectDetectedResult.OBJDETECTED_CONTINUE)
                        break;
                }
                // A single object answered with CKR_OK makes the whole run CKR_OK.
                returnCode = (missing == detected) ? PKCS11ReturnCode.CONTENT_ASSOCOBJ_MISSING : PKCS11ReturnCode.CKR_OK;
            }
            catch (Exception ex)
            {
                // A PKCS11Exception keeps its code, and any other exception becomes
                // CKR_GENERAL_ERROR. Objects added before the failure stay in the list.
                returnCode = (ex as PKCS11Exception)?.returnCode ?? PKCS11ReturnCode.CKR_GENERAL_ERROR;
                LogManager.GetCurrentClassLogger()?.Error("Exception Occurred - " + ex.Message);
            }
            return returnCode;
        }

        private static PKCS11ReturnCode findObjectsOfClass(PKCS11Wrapper wrapper, uint session, CK_OBJECT objectClass, List<uint> handles)
        {
            // A one-entry CKA_CLASS template in unmanaged memory, freed in the finally block on
            // every return path.
            CK_ATTRIBUTE?[] template = new CK_ATTRIBUTE?[1];
            PKCS11ReturnCode returnCode = PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_CLASS, (uint)objectClass, out template[0]);

            try
            {
                // If the template or the init fails, returning here skips C_FindObjectsFinal,
                // since no find operation was started.
                if (returnCode == PKCS11ReturnCode.CKR_OK)
                    returnCode = wrapper.C_FindObjectsInit(session, new[] { template[0].Value }, 1);
                if (returnCode != PKCS11ReturnCode.CKR_OK)
                    return returnCode;

                // Handles are fetched 32 at a time. A full batch means there may be more, and a
                // short one ends the loop. For example, 70 objects take batches of 32, 32 and 6,
                // while exactly 32 needs a second call that returns 0.
                uint[] batch = new uint[32];
                uint found;
                do
                {
                    found = 0;
                    returnCode = wrapper.C_FindObjects(session, batch, (uint)batch.Length, ref found);
                    handles.AddRange(batch.Take((int)found));
                }
                while ((returnCode == PKCS11ReturnCode.CKR_OK) && (found == batch.Length));

                PKCS11ReturnCode finalReturnCode = wrapper.C_FindObjectsFinal(session);
                // A C_FindObjects error takes priority over the finalize result.
                return (returnCode != PKCS11ReturnCode.CKR_OK) ? returnCode : finalReturnCode;
            }
            finally
            {
                PKCS11CKAUtils.destroyAttributes(ref template);
            }
        }
    }
}
