/*
 * Checks that importing an X.509 certificate by container name puts it on the token beside a key
 * pair made earlier. Each test runs on a fresh SoftHSM2 token set up by the base class, with the
 * plug-in set up in the constructor.
 */
using System.Text;
using HSPKCS11Wrapper;
using HSSCProc;
using Xunit;

namespace Security.Tests
{
    public class CertificateImportTests : TokenTestBase
    {
        public CertificateImportTests()
        {
            SetUpPlugin();
        }

        [Fact]
        public void ImportJoinsTheCertificateToTheContainerAndLabelsItsKeys()
        {
            uint publicKey;
            byte[] asn1PublicKey;
            byte[] certificate = MakeCertificate("Alice Example");
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("alpha", P11KeyPairType.CSP_KEY_EXCHANGE, null, out publicKey, out asn1PublicKey));

            // The import finds the container by its ASCII name, the same bytes Create used.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Import("alpha", certificate));

            IP11CardContentEntry entry = Assert.Single(List());
            // After the import the entry carries the certificate flag next to both key-pair flags,
            // and the certificate's CKA_ID equals the association reference that joins it to the
            // keys.
            Assert.Equal(P11ContentEntryFlags.P11CONT_KEYPAIR_PRESENT | P11ContentEntryFlags.P11CONT_KEYPAIR_VALID | P11ContentEntryFlags.P11CONT_X509CERT_PRESENT, entry.contentFlags);
            Assert.Equal(entry.associationReference, Value(entry.certificateObject, CK_ATTRIBUTE_TYPE.CKA_ID));
            Assert.Equal(certificate, Value(entry.certificateObject, CK_ATTRIBUTE_TYPE.CKA_VALUE));
            // The label is taken from the certificate's common name and copied onto the public and
            // the private key as well.
            Assert.Equal("Alice Example", Encoding.UTF8.GetString(Value(entry.certificateObject, CK_ATTRIBUTE_TYPE.CKA_LABEL)));
            Assert.Equal("Alice Example", Encoding.UTF8.GetString(Value(entry.publicKeyObject, CK_ATTRIBUTE_TYPE.CKA_LABEL)));
            Assert.Equal("Alice Example", Encoding.UTF8.GetString(Value(entry.privateKeyObject, CK_ATTRIBUTE_TYPE.CKA_LABEL)));
        }

        [Fact]
        public void ANameWithNoContainerIsAnError()
        {
            uint publicKey;
            byte[] asn1PublicKey;
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("alpha", P11KeyPairType.CSP_KEY_EXCHANGE, null, out publicKey, out asn1PublicKey));

            // An import under an unknown name must fail and must leave the existing container
            // without a certificate.
            Assert.NotEqual(PKCS11ReturnCode.CKR_OK, Import("beta", MakeCertificate("Bob")));
            Assert.False(Assert.Single(List()).contentFlags.HasFlag(P11ContentEntryFlags.P11CONT_X509CERT_PRESENT));
        }
    }
}
