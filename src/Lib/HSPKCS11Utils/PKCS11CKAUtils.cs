using System;
using System.Runtime.InteropServices;
using HSPKCS11Wrapper;

namespace HSPKCS11Utils
{
    /// <summary>
    /// Creates attributes whose values live in unmanaged memory, and frees them.
    /// </summary>
    public static class PKCS11CKAUtils
    {
        /// <summary>
        /// CK_ULONG value, stored as the module's 8-byte CK_ULONG.
        /// </summary>
        public static PKCS11ReturnCode createAttribute(CK_ATTRIBUTE_TYPE type, uint value, out CK_ATTRIBUTE? outAttribute)
        {
            return createAttribute(type, BitConverter.GetBytes((ulong)value), out outAttribute);
        }

        /// <summary>
        /// CK_BBOOL value, one byte.
        /// </summary>
        public static PKCS11ReturnCode createAttribute(CK_ATTRIBUTE_TYPE type, bool value, out CK_ATTRIBUTE? outAttribute)
        {
            return createAttribute(type, new byte[] { (byte)(value ? 1 : 0) }, out outAttribute);
        }

        public static PKCS11ReturnCode createAttribute(CK_ATTRIBUTE_TYPE type, byte[] value, out CK_ATTRIBUTE? outAttribute)
        {
            outAttribute = null;
            if (value == null)
                return PKCS11ReturnCode.CKR_ARGUMENTS_BAD;
            IntPtr pValue = Marshal.AllocHGlobal(Math.Max(value.Length, 1));
            Marshal.Copy(value, 0, pValue, value.Length);
            outAttribute = new CK_ATTRIBUTE { type = type, pValue = pValue, ulValueLen = (uint)value.Length };
            return PKCS11ReturnCode.CKR_OK;
        }

        /// <summary>
        /// Frees the values of a template made by createAttribute; null entries are passed over.
        /// </summary>
        public static void destroyAttributes(ref CK_ATTRIBUTE?[] attributes)
        {
            for (int i = 0; (attributes != null) && (i < attributes.Length); i++)
            {
                if (attributes[i] != null)
                    Marshal.FreeHGlobal(attributes[i].Value.pValue);
                attributes[i] = null;
            }
        }
    }
}
