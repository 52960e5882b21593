using System.Collections.Generic;
using GEMP11Proc;
using HSPKCS11Wrapper;
using HSSmartCardProcessor;
using HSUtils;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// These tests set the plug-in up themselves, so the constructor does not.
    /// </summary>
    public class PluginLifecycleTests : TokenTestBase
    {
        private static CommonReturnCode Setup(Dictionary<string, string> arguments, out SCardProcessorPluginFlags flags)
        {
            return PluginHandler.SetupProcessor(arguments, out flags);
        }

        [Fact]
        public void SetupHandsOutTheProcessorAndTearDownAllowsASecondSetup()
        {
            SCardProcessorPluginFlags flags;
            var arguments = new Dictionary<string, string> { { "P11LibraryPath", LibraryPath } };

            Assert.Equal(CommonReturnCode.Success, Setup(arguments, out flags));
            Assert.Equal(SCardProcessorPluginFlags.Default, flags);
            // The arguments may be null; the call returns the one processor that setup made.
            object instance = PluginHandler.GetProcessorInstance(null, null);
            Assert.IsType<P11CSPKeyContainerGemaltoProcessor>(instance);
            // An instance cannot be released alone; only teardown drops it, after which no
            // instance is returned.
            Assert.Equal(CommonReturnCode.ErrNotSupported, PluginHandler.ReleaseProcessorInstance(ref instance));
            Assert.Equal(CommonReturnCode.Success, PluginHandler.TearDownProcessor());
            Assert.Null(PluginHandler.GetProcessorInstance(null, null));

            // A second setup gives a new processor and a logged-in read-write session.
            SetUpPlugin();
            Assert.NotSame(instance, Processor);
            CK_SESSION_INFO info = new CK_SESSION_INFO();
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Wrapper.C_GetSessionInfo(Session, ref info));
            Assert.Equal(CK_STATE.CKS_RW_USER_FUNCTIONS, info.state);
        }

        [Fact]
        public void BadArgumentsAreRefused()
        {
            SCardProcessorPluginFlags flags;

            Assert.Equal(CommonReturnCode.ErrBadArguments, Setup(null, out flags));
            Assert.Equal(CommonReturnCode.ErrBadArguments, Setup(new Dictionary<string, string>(), out flags));
            // A path of only whitespace counts as missing, and a refused setup leaves the flags
            // Null.
            Assert.Equal(CommonReturnCode.ErrBadArguments, Setup(new Dictionary<string, string> { { "P11LibraryPath", " " } }, out flags));
            Assert.Equal(SCardProcessorPluginFlags.Null, flags);
            Assert.Null(PluginHandler.GetProcessorInstance(null, null));
        }

        [Fact]
        public void APathWithNoModuleIsAnError()
        {
            SCardProcessorPluginFlags flags;

            // A path with no module fails setup and leaves no instance.
            Assert.NotEqual(CommonReturnCode.Success, Setup(new Dictionary<string, string> { { "P11LibraryPath", Folder + "/no-module.so" } }, out flags));
            Assert.Null(PluginHandler.GetProcessorInstance(null, null));
        }

        [Fact]
        public void ASecondInitializeKeepsTheModuleAndItsSession()
        {
            SetUpPlugin();
            CK_SESSION_INFO info = new CK_SESSION_INFO();

            // Plain PKCS#11 answers a second C_Initialize with CKR_CRYPTOKI_ALREADY_INITIALIZED;
            // here it answers CKR_OK and the logged-in session survives.
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Wrapper.C_Initialize(null));
            Assert.Equal(PKCS11ReturnCode.CKR_OK, Wrapper.C_GetSessionInfo(Session, ref info));
            Assert.Equal(CK_STATE.CKS_RW_USER_FUNCTIONS, info.state);
        }
    }
}
