/*
 * Wraps a Cryptoki module for callers that use 32-bit handles and counts. Each method converts its
 * arguments to the 64-bit types of Pkcs11Interop's LowLevelAPI80, makes the call, casts the result
 * to PKCS11ReturnCode and narrows handles and lengths back into the caller's variables. Attribute
 * templates are passed by pointer, so the caller allocates and owns the value buffers, and only
 * lengths are copied back. C_Initialize adds one decision: when the module is already initialized,
 * OnCryptokiAlreadyInitialized subscribers choose between keeping that state and finalizing and
 * initializing again.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Net.Pkcs11Interop.Common;
using P11 = Net.Pkcs11Interop.LowLevelAPI80;

namespace HSPKCS11Wrapper
{
    /// <summary>
    /// PKCS#11 binding: loads a Cryptoki module and hands its calls on to Pkcs11Interop (64-bit CK_ULONG).
    /// </summary>
    public class PKCS11Wrapper
    {
        private const uint CKF_SERIAL_SESSION = 0x00000004;

        /// <summary>
        /// One module per wrapper, loaded in the constructor.
        /// </summary>
        private readonly P11.Pkcs11Library _library;

        /// <summary>
        /// Raised when C_Initialize finds the module already initialized.
        /// </summary>
        public event EventHandler<OnCryptokiAlreadyInitializedArgs> OnCryptokiAlreadyInitialized;

        /// <summary>
        /// Runs before the first wrapper is created, so the resolver is registered before
        /// Pkcs11Interop loads anything. Names other than libdl get IntPtr.Zero, which falls back
        /// to the default library search.
        /// </summary>
        static PKCS11Wrapper()
        {
            // Pkcs11Interop loads "libdl", which Debian only provides as libdl.so.2.
            NativeLibrary.SetDllImportResolver(typeof(P11.Pkcs11Library).Assembly,
                (name, assembly, searchPath) => name == "libdl" ? NativeLibrary.Load("libdl.so.2") : IntPtr.Zero);
        }

        public PKCS11Wrapper(string libraryPath)
        {
            _library = new P11.Pkcs11Library(libraryPath);
        }

        public PKCS11ReturnCode C_Initialize(P11.CK_C_INITIALIZE_ARGS initArgs)
        {
            PKCS11ReturnCode returnCode = (PKCS11ReturnCode)_library.C_Initialize(initArgs);
            if (returnCode == PKCS11ReturnCode.CKR_CRYPTOKI_ALREADY_INITIALIZED)
            {
                var args = new OnCryptokiAlreadyInitializedArgs();
                OnCryptokiAlreadyInitialized?.Invoke(this, args);
                // Ignore keeps the existing initialization and reports CKR_OK. With no subscriber,
                // Ignore stays false and the module is initialized again.
                if (args.Ignore)
                    return PKCS11ReturnCode.CKR_OK;
                // The caller sees the code of the second C_Initialize, not of this finalize.
                _library.C_Finalize(IntPtr.Zero);
                returnCode = (PKCS11ReturnCode)_library.C_Initialize(initArgs);
            }
            return returnCode;
        }

        public PKCS11ReturnCode C_Finalize(IntPtr reserved)
        {
            return (PKCS11ReturnCode)_library.C_Finalize(reserved);
        }

        public PKCS11ReturnCode C_GetSlotList(bool tokenPresent, uint[] slotList, ref uint count)
        {
            // A null list is passed on as null, so the module only reports the count, as
            // OpenUserSession's first call needs.
            ulong[] slots = (slotList == null) ? null : new ulong[slotList.Length];
            ulong slotCount = count;
            PKCS11ReturnCode returnCode = (PKCS11ReturnCode)_library.C_GetSlotList(tokenPresent, slots, ref slotCount);
            count = (uint)slotCount;
            // Copies no more entries than both the array length and the reported count allow. For
            // example, an array of 2 with 3 slots reported copies 2, while count reads 3.
            for (int i = 0; (slots != null) && (i < (int)Math.Min(slotCount, (ulong)slots.Length)); i++)
                slotList[i] = (uint)slots[i];
            return returnCode;
        }

        public PKCS11ReturnCode C_GetSlotInfo(uint slotID, ref CK_SLOT_INFO slotInfo)
        {
            var info = new P11.CK_SLOT_INFO();
            PKCS11ReturnCode returnCode = (PKCS11ReturnCode)_library.C_GetSlotInfo(slotID, ref info);
            // The description is decoded whatever the return code is.
            slotInfo.slotDescription = Encoding.UTF8.GetString(info.SlotDescription);
            slotInfo.flags = (uint)info.Flags;
            return returnCode;
        }

        public PKCS11ReturnCode C_OpenSession(uint slotID, uint flags, IntPtr application, IntPtr? notify, ref uint session)
        {
            ulong sessionHandle = 0;
            // PKCS#11 requires CKF_SERIAL_SESSION on every session.
            PKCS11ReturnCode returnCode = (PKCS11ReturnCode)_library.C_OpenSession(slotID, flags | CKF_SERIAL_SESSION, application, notify ?? IntPtr.Zero, ref sessionHandle);
            // The handle is narrowed to 32 bits, like every handle this wrapper returns.
            session = (uint)sessionHandle;
            return returnCode;
        }

        public PKCS11ReturnCode C_CloseAllSessions(uint slotID)
        {
            return (PKCS11ReturnCode)_library.C_CloseAllSessions(slotID);
        }

        public PKCS11ReturnCode C_GetSessionInfo(uint session, ref CK_SESSION_INFO sessionInfo)
        {
            var info = new P11.CK_SESSION_INFO();
            PKCS11ReturnCode returnCode = (PKCS11ReturnCode)_library.C_GetSessionInfo(session, ref info);
            sessionInfo.slotID = (uint)info.SlotId;
            sessionInfo.state = (CK_STATE)info.State;
            sessionInfo.flags = (uint)info.Flags;
            return returnCode;
        }

        public PKCS11ReturnCode C_Login(uint session, CK_USER_TYPE userType, string pin, uint pinLen)
        {
            // The PIN goes to the module as ASCII bytes, with pinLen passed on as given.
            return (PKCS11ReturnCode)_library.C_Login(session, (CKU)userType, Encoding.ASCII.GetBytes(pin), pinLen);
        }

        public PKCS11ReturnCode C_SetPIN(uint session, string oldPin, uint oldPinLen, string newPin, uint newPinLen)
        {
            return (PKCS11ReturnCode)_library.C_SetPIN(session, Encoding.ASCII.GetBytes(oldPin), oldPinLen, Encoding.ASCII.GetBytes(newPin), newPinLen);
        }

        public PKCS11ReturnCode C_CreateObject(uint session, CK_ATTRIBUTE[] template, uint count, ref uint objectHandle)
        {
            ulong handle = 0;
            PKCS11ReturnCode returnCode = (PKCS11ReturnCode)_library.C_CreateObject(session, ToP11(template, count), count, ref handle);
            objectHandle = (uint)handle;
            return returnCode;
        }

        public PKCS11ReturnCode C_DestroyObject(uint session, uint objectHandle)
        {
            return (PKCS11ReturnCode)_library.C_DestroyObject(session, objectHandle);
        }

        /// <summary>
        /// Generates an RSA key pair (CKM_RSA_PKCS_KEY_PAIR_GEN).
        /// </summary>
        public PKCS11ReturnCode C_GenerateKeyPair(uint session, CK_ATTRIBUTE[] publicKeyTemplate, uint publicKeyCount,
                                                  CK_ATTRIBUTE[] privateKeyTemplate, uint privateKeyCount,
                                                  ref uint publicKeyHandle, ref uint privateKeyHandle)
        {
            // The mechanism is fixed, so the templates alone decide the key's size and usage.
            P11.CK_MECHANISM mechanism = P11.CkmUtils.CreateMechanism(CKM.CKM_RSA_PKCS_KEY_PAIR_GEN);
            ulong publicHandle = 0, privateHandle = 0;
            PKCS11ReturnCode returnCode = (PKCS11ReturnCode)_library.C_GenerateKeyPair(session, ref mechanism,
                ToP11(publicKeyTemplate, publicKeyCount), publicKeyCount,
                ToP11(privateKeyTemplate, privateKeyCount), privateKeyCount, ref publicHandle, ref privateHandle);
            publicKeyHandle = (uint)publicHandle;
            privateKeyHandle = (uint)privateHandle;
            return returnCode;
        }

        /// <summary>
        /// Reads attribute values into the template's buffers; with a null pValue only the length is returned.
        /// </summary>
        public PKCS11ReturnCode C_GetAttributeValue(uint session, uint objectHandle, CK_ATTRIBUTE[] template, uint count)
        {
            P11.CK_ATTRIBUTE[] attributes = ToP11(template, count);
            PKCS11ReturnCode returnCode = (PKCS11ReturnCode)_library.C_GetAttributeValue(session, objectHandle, attributes, count);
            // Only lengths are copied back, because the values land directly in the caller's
            // pValue buffers. With pValue zero, this is how PKCS11ObjectContainer learns how much
            // to allocate.
            for (int i = 0; i < attributes.Length; i++)
                template[i].ulValueLen = (uint)attributes[i].valueLen;
            return returnCode;
        }

        public PKCS11ReturnCode C_SetAttributeValue(uint session, uint objectHandle, CK_ATTRIBUTE[] template, uint count)
        {
            return (PKCS11ReturnCode)_library.C_SetAttributeValue(session, objectHandle, ToP11(template, count), count);
        }

        public PKCS11ReturnCode C_FindObjectsInit(uint session, CK_ATTRIBUTE[] template, uint count)
        {
            return (PKCS11ReturnCode)_library.C_FindObjectsInit(session, ToP11(template, count), count);
        }

        public PKCS11ReturnCode C_FindObjects(uint session, uint[] objectHandles, uint maxCount, ref uint count)
        {
            // A managed buffer of maxCount entries is filled first. Only the first found handles
            // are then copied, so objectHandles must hold at least that many.
            ulong[] handles = new ulong[maxCount];
            ulong found = 0;
            PKCS11ReturnCode returnCode = (PKCS11ReturnCode)_library.C_FindObjects(session, handles, maxCount, ref found);
            count = (uint)found;
            for (int i = 0; i < (int)found; i++)
                objectHandles[i] = (uint)handles[i];
            return returnCode;
        }

        public PKCS11ReturnCode C_FindObjectsFinal(uint session)
        {
            return (PKCS11ReturnCode)_library.C_FindObjectsFinal(session);
        }

        private static P11.CK_ATTRIBUTE[] ToP11(CK_ATTRIBUTE[] template, uint count)
        {
            // Takes only the first count entries and copies the pValue pointers, not the values,
            // so the caller's buffers must stay allocated through the call.
            return template.Take((int)count).Select(a => new P11.CK_ATTRIBUTE { type = (ulong)a.type, value = a.pValue, valueLen = a.ulValueLen }).ToArray();
        }
    }
}
