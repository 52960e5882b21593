/*
 * Holds a snapshot of one token object. The constructor reads a fixed set of attributes into
 * unmanaged buffers, and the other methods look at those stored copies instead of asking the
 * module again. findAttribute is the lookup that getClassType, getAttributeValue and
 * hasAttributeWithValue all go through. An attribute the module refused at construction therefore
 * reads as absent everywhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HSPKCS11Wrapper;
using HSUtils;

namespace HSPKCS11Utils
{
    public enum P11ATTRIBVALSRCH
    {
        EXACT_MATCH
    }

    /// <summary>
    /// A token object and the attributes read from it.
    /// </summary>
    public class PKCS11ObjectContainer
    {
        /// <summary>
        /// The only attribute types a container ever holds.
        /// </summary>
        private static readonly CK_ATTRIBUTE_TYPE[] ReadAttributeTypes =
        {
            CK_ATTRIBUTE_TYPE.CKA_CLASS, CK_ATTRIBUTE_TYPE.CKA_ID, CK_ATTRIBUTE_TYPE.CKA_LABEL, CK_ATTRIBUTE_TYPE.CKA_VALUE,
            CK_ATTRIBUTE_TYPE.CKA_APPLICATION, CK_ATTRIBUTE_TYPE.CKA_MODULUS, CK_ATTRIBUTE_TYPE.CKA_PUBLIC_EXPONENT
        };

        private readonly uint _objectHandle;
        /// <summary>
        /// Each entry's pValue points to memory allocated in the constructor, with at most one
        /// entry per type in ReadAttributeTypes.
        /// </summary>
        private readonly List<CK_ATTRIBUTE> _attributes = new List<CK_ATTRIBUTE>();

        /// <summary>
        /// Reads the object's attributes; an attribute the module refuses is left out.
        /// </summary>
        public PKCS11ObjectContainer(PKCS11Wrapper wrapper, uint session, uint objectHandle)
        {
            _objectHandle = objectHandle;
            foreach (CK_ATTRIBUTE_TYPE type in ReadAttributeTypes)
            {
                // Each type is read with its own one-entry template, so a refused attribute skips
                // only that type instead of failing the whole read.
                var template = new[] { new CK_ATTRIBUTE { type = type } };
                // This first call, with pValue zero, asks only for the value's length. If it
                // fails, the type is left out.
                if (wrapper.C_GetAttributeValue(session, objectHandle, template, 1) != PKCS11ReturnCode.CKR_OK)
                    continue;
                // At least one byte is allocated, so a zero-length value still gets a valid
                // buffer.
                template[0].pValue = Marshal.AllocHGlobal((int)Math.Max(template[0].ulValueLen, 1));
                if (wrapper.C_GetAttributeValue(session, objectHandle, template, 1) == PKCS11ReturnCode.CKR_OK)
                    _attributes.Add(template[0]);
                else
                    Marshal.FreeHGlobal(template[0].pValue);
            }
        }

        public uint getObjectHandle()
        {
            return _objectHandle;
        }

        public PKCS11ReturnCode findAttribute(CK_ATTRIBUTE_TYPE type, out CK_ATTRIBUTE? outAttribute)
        {
            // The first entry of the type wins. The cast to nullable lets FirstOrDefault give
            // null, not a zeroed struct, when no entry matches.
            outAttribute = _attributes.Where(a => a.type == type).Select(a => (CK_ATTRIBUTE?)a).FirstOrDefault();
            return (outAttribute == null) ? PKCS11ReturnCode.CKR_ATTRIBUTE_TYPE_INVALID : PKCS11ReturnCode.CKR_OK;
        }

        public CK_OBJECT getClassType()
        {
            CK_ATTRIBUTE? classAttribute;
            if (findAttribute(CK_ATTRIBUTE_TYPE.CKA_CLASS, out classAttribute) != PKCS11ReturnCode.CKR_OK)
                throw new PKCS11Exception("The object has no CKA_CLASS attribute", PKCS11ReturnCode.CKR_ATTRIBUTE_TYPE_INVALID);
            // Reads the class as 8 bytes, matching the module's 64-bit CK_ULONG, then narrows it
            // to the enum.
            return (CK_OBJECT)Marshal.ReadInt64(classAttribute.Value.pValue);
        }

        /// <summary>
        /// CKR_OK when the attribute holds exactly the value; CONTENT_ASSOCOBJ_MISSING otherwise, so that an
        /// enumeration goes on past the object.
        /// </summary>
        public PKCS11ReturnCode hasAttributeWithValue(CK_ATTRIBUTE_TYPE type, P11ATTRIBVALSRCH search, byte[] value, int length)
        {
            byte[] attributeValue = getAttributeValue(type);
            // Matches when the stored value is exactly length bytes long and equals the first
            // length bytes of value. For example, stored {0x61,0x62} against value
            // {0x61,0x62,0x63} with length 2 gives CKR_OK.
            if ((attributeValue != null) && (attributeValue.Length == length) && attributeValue.SequenceEqual(value.Take(length)))
                return PKCS11ReturnCode.CKR_OK;
            return PKCS11ReturnCode.CONTENT_ASSOCOBJ_MISSING;
        }

        /// <summary>
        /// A copy of the attribute's value; null when the object has no such attribute.
        /// </summary>
        internal byte[] getAttributeValue(CK_ATTRIBUTE_TYPE type)
        {
            CK_ATTRIBUTE? attribute;
            if (findAttribute(type, out attribute) != PKCS11ReturnCode.CKR_OK)
                return null;
            return ConversionUtilities.IntPtrToByteArray(attribute.Value.pValue, (int)attribute.Value.ulValueLen);
        }
    }
}
