/*
 * Drives container creation, listing and deletion through the processor, on a fresh token for each
 * test. Tests create RSA 1024 key pairs under ASCII container names, then read the objects back
 * with the base class's List and Value helpers. Containers maps a listing by name to its content
 * flags, and the deletes are checked through it. A first delete clears a container's keys and
 * leaves it listed with flags 0; a second delete removes the container.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HSPKCS11Utils;
using HSPKCS11Wrapper;
using HSSCProc;
using SmartCardInfo;
using Xunit;

namespace Security.Tests
{
    public class KeyContainerTests : TokenTestBase
    {
        /// <summary>
        /// Flags of a container whose key pair is present and valid, with no certificate.
        /// </summary>
        private const P11ContentEntryFlags ValidKeyPair = P11ContentEntryFlags.P11CONT_KEYPAIR_PRESENT | P11ContentEntryFlags.P11CONT_KEYPAIR_VALID;

        public KeyContainerTests()
        {
            SetUpPlugin();
        }

        private PKCS11ReturnCode Delete(string name, bool partial)
        {
            // With partial set the name matches as a prefix, so "alpha" reaches alpha1 and alpha2;
            // without it the whole name must match.
            return Processor.OnDeleteAssociatedCardContentByAssociationID(Wrapper, TokenDetails, Session, Encoding.ASCII.GetBytes(name), partial);
        }

        private Dictionary<string, P11ContentEntryFlags> Containers()
        {
            // The map is keyed by container name, so two containers listed under one name would
            // make ToDictionary throw here.
            return List().ToDictionary(e => Processor.AssociationIDString(e.associationID), e => e.contentFlags);
        }

        [Fact]
        public void CreateMakesTheContainerAndAKeyPairJoinedByTheAssociationReference()
        {
            uint publicKey;
            byte[] asn1PublicKey;

            // The existing list passed in is the one an empty card returns, where the listing
            // answers SMARTCARD_NO_CONTAINERS.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("alpha", P11KeyPairType.CSP_KEY_EXCHANGE, List(PKCS11ReturnCode.SMARTCARD_NO_CONTAINERS), out publicKey, out asn1PublicKey));

            IP11CardContentEntry entry = Assert.Single(List());
            Assert.Equal("alpha", Encoding.ASCII.GetString(Value(entry.containerObject, CK_ATTRIBUTE_TYPE.CKA_LABEL)));
            Assert.Equal(ValidKeyPair, entry.contentFlags);
            Assert.Equal(publicKey, entry.publicKeyObject.getObjectHandle());
            byte[] reference = Value(entry.publicKeyObject, CK_ATTRIBUTE_TYPE.CKA_ID);
            // The association reference is 20 bytes and appears as CKA_ID on both keys.
            Assert.Equal(20, reference.Length);
            Assert.Equal(reference, entry.associationReference);
            Assert.Equal(reference, Value(entry.privateKeyObject, CK_ATTRIBUTE_TYPE.CKA_ID));
            // The container value is a run of tag, length and value: tag 0x01 with length 20 and
            // the reference, then tag 0x02 with length 1 and 0x01 for this key-exchange pair.
            Assert.Equal(new byte[] { 0x01, 20 }.Concat(reference).Concat(new byte[] { 0x02, 0x01, 0x01 }), Value(entry.containerObject, CK_ATTRIBUTE_TYPE.CKA_VALUE));
            byte[] modulus = Value(entry.publicKeyObject, CK_ATTRIBUTE_TYPE.CKA_MODULUS);
            // A 1024-bit RSA key has a 1024 / 8 = 128-byte modulus.
            Assert.Equal(128, modulus.Length);
            using (var rsa = System.Security.Cryptography.RSA.Create())
            {
                // ImportRSAPublicKey reads the PKCS#1 RSAPublicKey form, so asn1PublicKey is in
                // that encoding, and its modulus must equal the token object's.
                rsa.ImportRSAPublicKey(asn1PublicKey, out _);
                Assert.Equal(modulus, rsa.ExportParameters(false).Modulus);
            }
        }

        [Fact]
        public void TheOverloadWithoutPublicKeyMakesTheSameObjects()
        {
            var keyDetails = new P11ContentEntryKeyDetails { keyPairType = P11KeyPairType.CSP_SIGNATURE, keyPairSize = P11KeyPairSize.CSP_RSA_1024, P11KeyType = CK_KEY_TYPE.CKK_RSA };
            uint publicKey, privateKey;

            // This overload has no asn1 output and hands back the private key handle instead.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Processor.OnProcessCreateAssociatedKeyPair(Wrapper, TokenDetails, Session, Encoding.ASCII.GetBytes("beta"), keyDetails, null, out publicKey, out privateKey));

            IP11CardContentEntry entry = Assert.Single(List());
            Assert.Equal(ValidKeyPair, entry.contentFlags);
            Assert.Equal(privateKey, entry.privateKeyObject.getObjectHandle());
            // A signature pair ends the container value with 0x02, where a key-exchange pair ends
            // it with 0x01.
            Assert.Equal(0x02, Value(entry.containerObject, CK_ATTRIBUTE_TYPE.CKA_VALUE).Last());
        }

        [Fact]
        public void TheContainerLimitIsFourUnlessTheAppletSaysOtherwise()
        {
            uint publicKey;
            byte[] asn1PublicKey;
            // The first create passes null for the existing containers, and each later one passes
            // the current listing.
            for (int i = 0; i < 4; i++)
                Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("c" + i, P11KeyPairType.CSP_KEY_EXCHANGE, (i == 0) ? null : List(), out publicKey, out asn1PublicKey));

            // The fifth container is refused for lack of space, publicKey comes back 0 and the
            // card still lists four.
            Assert.Equal(PKCS11ReturnCode.CONTENT_MGMT_NO_SPACE_AVAIL, Create("c4", P11KeyPairType.CSP_KEY_EXCHANGE, List(), out publicKey, out asn1PublicKey));
            Assert.Equal(0u, publicKey);
            Assert.Equal(4, List().Count);

            // An applet that says how many containers it holds sets the limit instead.
            var applet = new AppletInfo { MaxKeyContainers = 5 };
            // cardInfo with one applet whose MaxKeyContainers is 5 raises the limit, so a fifth
            // container fits and a sixth is refused.
            TokenDetails.cardInfo = new CardInfo { CardFeatures = new CardFeatures { ActiveAppletDefinition = new AppletDefinition { Applets = new List<IAppletInfo> { applet } } } };
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("c4", P11KeyPairType.CSP_KEY_EXCHANGE, List(), out publicKey, out asn1PublicKey));
            Assert.Equal(PKCS11ReturnCode.CONTENT_MGMT_NO_SPACE_AVAIL, Create("c5", P11KeyPairType.CSP_KEY_EXCHANGE, List(), out publicKey, out asn1PublicKey));
        }

        [Fact]
        public void ListPassesOverTheDefaultAndTempContainers()
        {
            uint publicKey;
            byte[] asn1PublicKey;
            // The default and temp containers are created like any other, but the listing leaves
            // them out by name.
            foreach (string name in new[] { "Default Key Container", "temp", "gamma" })
                Assert.Equal(PKCS11ReturnCode.CKR_OK, Create(name, P11KeyPairType.CSP_KEY_EXCHANGE, null, out publicKey, out asn1PublicKey));

            Assert.Equal(new[] { "gamma" }, Containers().Keys);
        }

        [Fact]
        public void ADataObjectWithoutAnAssociationReferenceFailsTheList()
        {
            // A token data object whose value has no 20-byte reference record makes the whole
            // listing fail with CKR_DATA_INVALID rather than being skipped.
            CK_ATTRIBUTE?[] template = new CK_ATTRIBUTE?[3];
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_CLASS, (uint)CK_OBJECT.CKO_DATA, out template[0]);
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_TOKEN, true, out template[1]);
            PKCS11CKAUtils.createAttribute(CK_ATTRIBUTE_TYPE.CKA_VALUE, new byte[] { 0x01, 0x01, 0x00, 0x02, 0x01 }, out template[2]);
            uint handle = 0;
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Wrapper.C_CreateObject(Session, template.Select(a => a.Value).ToArray(), 3, ref handle));
            // The attribute values sit in unmanaged memory, so they are freed once the object has
            // been created.
            PKCS11CKAUtils.destroyAttributes(ref template);

            List(PKCS11ReturnCode.CKR_DATA_INVALID);
        }

        [Fact]
        public void DeleteRemovesTheKeysAndASecondDeleteTheContainer()
        {
            uint publicKey;
            byte[] asn1PublicKey;
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("alpha", P11KeyPairType.CSP_KEY_EXCHANGE, null, out publicKey, out asn1PublicKey));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("beta", P11KeyPairType.CSP_KEY_EXCHANGE, null, out publicKey, out asn1PublicKey));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Import("alpha", MakeCertificate("Alice")));

            // The first delete clears alpha's keys and certificate and leaves alpha listed with
            // flags 0, while beta is untouched; the second removes alpha.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Delete("alpha", false));
            Assert.Equal(new Dictionary<string, P11ContentEntryFlags> { { "alpha", 0 }, { "beta", ValidKeyPair } }, Containers());
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Delete("alpha", false));
            Assert.Equal(new[] { "beta" }, Containers().Keys);
        }

        [Fact]
        public void DeleteMatchesTheWholeNameUnlessPartial()
        {
            uint publicKey;
            byte[] asn1PublicKey;
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("alpha1", P11KeyPairType.CSP_KEY_EXCHANGE, null, out publicKey, out asn1PublicKey));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("alpha2", P11KeyPairType.CSP_SIGNATURE, null, out publicKey, out asn1PublicKey));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("beta", P11KeyPairType.CSP_KEY_EXCHANGE, null, out publicKey, out asn1PublicKey));

            // Without partial, "alpha" matches neither alpha1 nor alpha2; with partial, a name
            // longer than every container matches none, and alpha1 keeps its keys.
            Assert.NotEqual(PKCS11ReturnCode.CKR_OK, Delete("alpha", false));
            Assert.NotEqual(PKCS11ReturnCode.CKR_OK, Delete("alpha12", true));
            Assert.Equal(ValidKeyPair, Containers()["alpha1"]);
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Delete("alpha", true));
            Assert.Equal(new Dictionary<string, P11ContentEntryFlags> { { "alpha1", 0 }, { "alpha2", 0 }, { "beta", ValidKeyPair } }, Containers());
        }

        [Fact]
        public void DeleteAllRemovesEveryContainersKeysAndAnswersNoContainersOnAnEmptyCard()
        {
            uint publicKey;
            byte[] asn1PublicKey;
            // Delete-all on an empty card answers SMARTCARD_NO_CONTAINERS.
            Assert.Equal(PKCS11ReturnCode.SMARTCARD_NO_CONTAINERS, Processor.OnDeleteAllAssociatedCardContentEntries(Wrapper, TokenDetails, Session));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("alpha", P11KeyPairType.CSP_KEY_EXCHANGE, null, out publicKey, out asn1PublicKey));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("beta", P11KeyPairType.CSP_SIGNATURE, null, out publicKey, out asn1PublicKey));

            Assert.Equal(PKCS11ReturnCode.CKR_OK, Processor.OnDeleteAllAssociatedCardContentEntries(Wrapper, TokenDetails, Session));
            // The first delete-all clears every container's keys but keeps the containers with
            // flags 0; the second removes the containers, so the card lists as empty.
            Assert.All(Containers().Values, flags => Assert.Equal((P11ContentEntryFlags)0, flags));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Processor.OnDeleteAllAssociatedCardContentEntries(Wrapper, TokenDetails, Session));
            List(PKCS11ReturnCode.SMARTCARD_NO_CONTAINERS);
        }

        [Fact]
        public void DeletesRefuseASessionThatIsNotLoggedIn()
        {
            uint publicKey;
            byte[] asn1PublicKey;
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Create("alpha", P11KeyPairType.CSP_KEY_EXCHANGE, null, out publicKey, out asn1PublicKey));
            // The session the update event hands back is not logged in, so both kinds of delete
            // are refused.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Processor.OnUpdateCryptokiSessionEvent(Wrapper, TokenDetails, ref Session));

            Assert.Equal(PKCS11ReturnCode.CKR_USER_NOT_LOGGED_IN, Processor.OnDeleteAllAssociatedCardContentEntries(Wrapper, TokenDetails, Session));
            Assert.Equal(PKCS11ReturnCode.CKR_USER_NOT_LOGGED_IN, Delete("alpha", false));
        }
    }
}
