/*
 * Gives each test a fresh SoftHSM2 token in its own temporary folder, then the plug-in set up and
 * a user session opened on it. The constructor writes a config file and points SOFTHSM2_CONF at it
 * through libc, so the native module sees it. It then runs softhsm2-util to make a token with user
 * PIN 1234, and subclasses call SetUpPlugin afterwards. Helpers create RSA key pairs, list
 * containers, import certificates and read attribute bytes. Dispose tears the plug-in down and
 * removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GEMP11Proc;
using HSPKCS11Utils;
using HSPKCS11Wrapper;
using HSSCProc;
using HSSmartCardProcessor;
using HSUtils;
using Xunit;

// The PKCS#11 module and the plug-in are process-wide singletons.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// A fresh SoftHSM2 token for each test, and the plug-in set up on it as PluginHost sets it up.
    /// </summary>
    public abstract class TokenTestBase : IDisposable
    {
        protected const string LibraryPath = "/usr/lib/softhsm/libsofthsm2.so";
        protected const string UserPin = "1234";
        /// <summary>
        /// Asks the listing for every container, with full ID and label details and each content
        /// object checked.
        /// </summary>
        protected const P11CONTENTSRCH ListAll = P11CONTENTSRCH.ID_LABEL_COMPLETE_SET | P11CONTENTSRCH.TOUCH_EVERY_CONTENT | P11CONTENTSRCH.COMPLETE_CONTENT_VERIFY;

        /// <summary>
        /// Each test instance gets its own folder, so tokens from different tests never share a
        /// store.
        /// </summary>
        protected readonly string Folder = Directory.CreateTempSubdirectory("security-tests").FullName;
        protected P11CSPKeyContainerGemaltoProcessor Processor;
        protected PKCS11Wrapper Wrapper;
        protected P11TokenDetails TokenDetails;
        protected uint Session;

        // SoftHSM reads SOFTHSM2_CONF with getenv, which Environment.SetEnvironmentVariable does not reach.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        protected TokenTestBase()
        {
            string config = Path.Combine(Folder, "softhsm2.conf");
            Directory.CreateDirectory(Path.Combine(Folder, "tokens"));
            // The token directory sits inside the test folder, so deleting the folder in Dispose
            // removes the token too.
            File.WriteAllText(config, $"directories.tokendir = {Folder}/tokens\nobjectstore.backend = file\nslots.removable = true\n");
            setenv("SOFTHSM2_CONF", config, 1);
            // --free puts the token in the first free slot; the SO PIN is not used anywhere else
            // in these tests.
            var init = new ProcessStartInfo("softhsm2-util", $"--init-token --free --label test --so-pin 87654321 --pin {UserPin}") { RedirectStandardOutput = true };
            // The child process also gets the config through its own environment.
            init.Environment["SOFTHSM2_CONF"] = config;
            using (Process process = Process.Start(init))
            {
                process.WaitForExit();
                // A failed init stops the test here rather than later at login.
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Sets the plug-in up and opens a session through the processor, logged in as the user.
        /// </summary>
        protected void SetUpPlugin()
        {
            SCardProcessorPluginFlags flags;
            Assert.Equal(CommonReturnCode.Success, PluginHandler.SetupProcessor(new Dictionary<string, string> { { "P11LibraryPath", LibraryPath } }, out flags));
            // The instance is cast to the container processor type, whose members the tests call.
            Processor = (P11CSPKeyContainerGemaltoProcessor)PluginHandler.GetProcessorInstance(null, null);
            Wrapper = Processor.PKCS11WrapperInstance;
            // Opens the session the way the host program does, so TokenDetails and Session are the
            // ones it would hand to the processor.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, PluginHost.Program.OpenUserSession(Processor, UserPin, out TokenDetails, out Session));
        }

        protected PKCS11ReturnCode Create(string name, P11KeyPairType type, List<IP11CardContentEntry> existing, out uint publicKey, out byte[] asn1PublicKey)
        {
            // Every pair is RSA 1024; only the pair type differs between calls.
            var keyDetails = new P11ContentEntryKeyDetails { keyPairType = type, keyPairSize = P11KeyPairSize.CSP_RSA_1024, P11KeyType = CK_KEY_TYPE.CKK_RSA };
            uint privateKey;
            return Processor.OnProcessCreateAssociatedKeyPair(Wrapper, TokenDetails, Session, Encoding.ASCII.GetBytes(name), keyDetails, existing, out publicKey, out privateKey, out asn1PublicKey);
        }

        protected List<IP11CardContentEntry> List(PKCS11ReturnCode expected = PKCS11ReturnCode.CKR_OK)
        {
            List<IP11CardContentEntry> entries = null;
            Assert.Equal(expected, Processor.OnSearchForAssociatedCardContentEntries(Wrapper, TokenDetails, Session, null, ListAll, ref entries));
            // The listing can leave entries null, as on an empty card, so callers get an empty
            // list instead.
            return entries ?? new List<IP11CardContentEntry>();
        }

        protected static byte[] MakeCertificate(string commonName)
        {
            using (RSA key = RSA.Create(1024))
            {
                // A self-signed certificate valid for one day, used only for its DER bytes and its
                // common name.
                var request = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)))
                    return certificate.RawData;
            }
        }

        protected PKCS11ReturnCode Import(string name, byte[] certificate)
        {
            return Processor.ImportX509Certificate(Wrapper, TokenDetails, Session, Encoding.ASCII.GetBytes(name), certificate);
        }

        protected static byte[] Value(PKCS11ObjectContainer objCont, CK_ATTRIBUTE_TYPE type)
        {
            CK_ATTRIBUTE? attribute;
            Assert.Equal(PKCS11ReturnCode.CKR_OK, objCont.findAttribute(type, out attribute));
            // Copies ulValueLen bytes from the attribute's unmanaged value pointer; a null pointer
            // gives null.
            return ConversionUtilities.IntPtrToByteArray(attribute.Value.pValue, (int)attribute.Value.ulValueLen);
        }

        public void Dispose()
        {
            // Tears down the process-wide plug-in so the next test's SetUpPlugin starts over, then
            // removes the token folder.
            PluginHandler.TearDownProcessor();
            Directory.Delete(Folder, true);
        }
    }
}
