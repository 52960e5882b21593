using System;
using HSPKCS11Utils;
using HSPKCS11Wrapper;

namespace HSSCProc
{
    [Flags]
    public enum P11ContentEntryFlags
    {
        P11CONT_KEYPAIR_PRESENT = 0x01,
        P11CONT_KEYPAIR_VALID = 0x02,
        P11CONT_X509CERT_PRESENT = 0x04
    }

    public enum P11KeyPairType
    {
        CSP_UNDEFINED = 0,
        CSP_KEY_EXCHANGE = 1,
        CSP_SIGNATURE = 2
    }

    /// <summary>
    /// Key pair sizes in bits; the value is written as CKA_MODULUS_BITS.
    /// </summary>
    public enum P11KeyPairSize
    {
        CSP_UNDEFINED = 0,
        CSP_RSA_1024 = 1024,
        CSP_RSA_2048 = 2048
    }

    /// <summary>
    /// How a search picks content entries. OBJECT_COMPLETE masks the choice between touching every content entry
    /// and stopping after the first (SINGLE_ENTRY).
    /// </summary>
    [Flags]
    public enum P11CONTENTSRCH
    {
        ID_LABEL_COMPLETE_SET = 0x01,
        PARTIAL_ID_LABEL_COMPLETE_SET = 0x02,
        COMPLETE_CONTENT_VERIFY = 0x04,
        TOUCH_EVERY_CONTENT = 0x10,
        SINGLE_ENTRY = 0x20,
        OBJECT_COMPLETE = TOUCH_EVERY_CONTENT | SINGLE_ENTRY
    }

    public class P11ContentEntryKeyDetails
    {
        public P11KeyPairType keyPairType;
        public P11KeyPairSize keyPairSize;
        public CK_KEY_TYPE P11KeyType;
    }

    /// <summary>
    /// A key container on the card: its data object and the key pair and certificate associated with it.
    /// </summary>
    public interface IP11CardContentEntry
    {
        byte[] associationID { get; }
        byte[] associationReference { get; }
        P11ContentEntryFlags contentFlags { get; }
        PKCS11ObjectContainer containerObject { get; }
        PKCS11ObjectContainer publicKeyObject { get; }
        PKCS11ObjectContainer privateKeyObject { get; }
        PKCS11ObjectContainer certificateObject { get; }
    }

    public class P11CardContentEntry : IP11CardContentEntry
    {
        public byte[] associationID { get; set; }
        public byte[] associationReference { get; set; }
        public P11ContentEntryFlags contentFlags { get; set; }
        public PKCS11ObjectContainer containerObject { get; set; }
        public PKCS11ObjectContainer publicKeyObject { get; set; }
        public PKCS11ObjectContainer privateKeyObject { get; set; }
        public PKCS11ObjectContainer certificateObject { get; set; }
    }
}
