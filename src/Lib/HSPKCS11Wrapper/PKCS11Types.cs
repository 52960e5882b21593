/*
 * Declares the managed forms of the Cryptoki values used by the wrapper and the card content code:
 * return codes, attribute and object types, user types, session states, and the attribute, slot
 * and session structures. PKCS11Exception carries a return code, so code deep in a call can throw
 * and a catch can turn it back into that code, as enumerateCardContent does.
 */
using System;

namespace HSPKCS11Wrapper
{
    /// <summary>
    /// Cryptoki return values (CKR_*) and the vendor defined values of the card content framework.
    /// A module's other codes pass through as numbers.
    /// </summary>
    public enum PKCS11ReturnCode
    {
        CKR_OK = 0x00000000,
        CKR_GENERAL_ERROR = 0x00000005,
        CKR_ARGUMENTS_BAD = 0x00000007,
        CKR_ATTRIBUTE_TYPE_INVALID = 0x00000012,
        CKR_DATA_INVALID = 0x00000020,
        CKR_DATA_LEN_RANGE = 0x00000021,
        CKR_DEVICE_ERROR = 0x00000030,
        CKR_OBJECT_HANDLE_INVALID = 0x00000082,
        CKR_PIN_INCORRECT = 0x000000A0,
        CKR_PIN_LOCKED = 0x000000A4,
        CKR_SESSION_HANDLE_INVALID = 0x000000B3,
        CKR_TOKEN_NOT_PRESENT = 0x000000E0,
        CKR_USER_NOT_LOGGED_IN = 0x00000101,
        CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x00000191,
        /// <summary>
        /// These codes have the top bit set, in the PKCS#11 vendor-defined range from 0x80000000
        /// up, so unchecked is needed to fit them into the int-based enum.
        /// </summary>
        FUNCTION_NOT_SUPPORTED = unchecked((int)0x800003EE),
        SMARTCARD_NO_CONTAINERS = unchecked((int)0x800003EF),
        VALUE_CONVERSION_FAILED = unchecked((int)0x800003F1),
        CONTENT_ASSOCOBJ_MISSING = unchecked((int)0x800003F2),
        CONTENT_ENTRY_NOT_PRESENT = unchecked((int)0x800003F3),
        CONTENT_MGMT_NO_SPACE_AVAIL = unchecked((int)0x800003F8),
        ASSOCIATIONID_SKIPPED = unchecked((int)0x800003FA)
    }

    public class PKCS11Exception : Exception
    {
        /// <summary>
        /// Read by catch blocks to return the code that caused the throw.
        /// </summary>
        public PKCS11ReturnCode returnCode;

        public PKCS11Exception(string message, PKCS11ReturnCode code) : base(message)
        {
            returnCode = code;
        }
    }

    /// <summary>
    /// The standard PKCS#11 attribute type numbers, which the wrapper widens to ulong for the
    /// module.
    /// </summary>
    public enum CK_ATTRIBUTE_TYPE : uint
    {
        CKA_CLASS = 0x000,
        CKA_TOKEN = 0x001,
        CKA_PRIVATE = 0x002,
        CKA_LABEL = 0x003,
        CKA_APPLICATION = 0x010,
        CKA_VALUE = 0x011,
        CKA_CERTIFICATE_TYPE = 0x080,
        CKA_KEY_TYPE = 0x100,
        CKA_SUBJECT = 0x101,
        CKA_ID = 0x102,
        CKA_ENCRYPT = 0x104,
        CKA_DECRYPT = 0x105,
        CKA_SIGN = 0x108,
        CKA_VERIFY = 0x10A,
        CKA_MODULUS = 0x120,
        CKA_MODULUS_BITS = 0x121,
        CKA_PUBLIC_EXPONENT = 0x122,
        CKA_MODIFIABLE = 0x170
    }

    /// <summary>
    /// An attribute whose value lives in unmanaged memory.
    /// </summary>
    public struct CK_ATTRIBUTE
    {
        public CK_ATTRIBUTE_TYPE type;
        /// <summary>
        /// The memory belongs to whoever allocated it, such as PKCS11CKAUtils.createAttribute or
        /// the PKCS11ObjectContainer constructor.
        /// </summary>
        public IntPtr pValue;
        /// <summary>
        /// The byte count of the value, or the size the module reported after a length-only
        /// C_GetAttributeValue.
        /// </summary>
        public uint ulValueLen;
    }

    public enum CK_OBJECT : uint
    {
        CKO_DATA = 0,
        CKO_CERTIFICATE = 1,
        CKO_PUBLIC_KEY = 2,
        CKO_PRIVATE_KEY = 3
    }

    public enum CK_KEY_TYPE : uint
    {
        CKK_RSA = 0,
        UNDEFINED = 0xFFFFFFFF
    }

    public enum CK_USER_TYPE : uint
    {
        CKU_SO = 0,
        CKU_USER = 1
    }

    public enum CK_STATE : uint
    {
        CKS_RO_PUBLIC_SESSION = 0,
        CKS_RO_USER_FUNCTIONS = 1,
        CKS_RW_PUBLIC_SESSION = 2,
        CKS_RW_USER_FUNCTIONS = 3,
        CKS_RW_SO_FUNCTIONS = 4
    }

    public struct CK_SESSION_INFO
    {
        public uint slotID;
        public CK_STATE state;
        public uint flags;
    }

    public struct CK_SLOT_INFO
    {
        /// <summary>
        /// Decoded as UTF-8 from the module's fixed-length field, so it can keep its trailing blank
        /// padding.
        /// </summary>
        public string slotDescription;
        public uint flags;
    }

    /// <summary>
    /// One instance is shared by all handlers of a single event, so the Ignore value left by the
    /// last handler decides.
    /// </summary>
    public class OnCryptokiAlreadyInitializedArgs : EventArgs
    {
        /// <summary>
        /// Set to keep the module as it is instead of finalizing and initializing it again.
        /// </summary>
        public bool Ignore { get; set; }
    }
}
