using System;
using System.Collections.Generic;
using HSUtils;
using HSSmartCardProcessor;
using NLog;

namespace GEMP11Proc
{
    public class PluginHandler
    {
        /// <summary>
        /// Serialises creation, lookup and teardown of the singleton, so no caller sees a
        /// half-initialised or half-torn-down instance.
        /// </summary>
        private static object _singletonGuard = new object();

        private static P11CSPKeyContainerGemaltoProcessor _P11CSPSCardInstance = null;

        // Singleton interface setup function
        public static CommonReturnCode SetupProcessor(Dictionary<String, String> initializeArguments, out SCardProcessorPluginFlags outFlags)
        {
            CommonReturnCode returnCode = CommonReturnCode.Success;
            SCardProcessorPluginFlags localFlags = SCardProcessorPluginFlags.Null;

            try
            {
                if (initializeArguments == null)
                    throw new CommonException("The dictionary of initialization arguments is invalid", CommonReturnCode.ErrBadArguments);
                // Checked before the lock and before the existing-instance test, so even a repeat
                // call fails without a usable 'P11LibraryPath'.
                if (!initializeArguments.ContainsKey("P11LibraryPath") || String.IsNullOrWhiteSpace(initializeArguments["P11LibraryPath"]))
                    throw new CommonException("The 'P11LibraryPath' setting variable is not present or it's value is missing", CommonReturnCode.ErrBadArguments);

                // Lets setup the singleton interface here for the P11CSPSCard/InsertCard Core Class
                lock (_singletonGuard)
                {
                    if (_P11CSPSCardInstance == null)
                    {
                        // Here we are finally... initialize the p11CSPKeyContainerGemaltoProcessor core singleton
                        P11CSPKeyContainerGemaltoProcessor localProcessor = new P11CSPKeyContainerGemaltoProcessor();

                        if (localProcessor == null)
                            throw new CommonException("Failed to create instance of P11CSPKeyContainerGemaltoProcessor", CommonReturnCode.ErrNoMemory);

                        // Setup out core singletons PKCS#11 Wrapper
                        returnCode = localProcessor.InitializeProcessor(initializeArguments);
                        if (returnCode != CommonReturnCode.Success)
                            throw new CommonException("Failed to initialize the PKCS#11 Wrapper for P11CSPKeyContainerGemaltoProcessor", returnCode);

                        // Ready to go!
                        _P11CSPSCardInstance = localProcessor;
                        // Flags are set only when this call creates the instance. A repeat call
                        // after a successful setup returns Success with outFlags left as Null.
                        localFlags = SCardProcessorPluginFlags.Default;
                    }
                }
            }
            catch (Exception setupException)
            {
                string exceptionDesc = null;
                localFlags = SCardProcessorPluginFlags.Null;

                // Determine what type of exception we have and setup the return value and exception message to be logged
                if (setupException.GetType() == typeof(CommonException))
                {
                    // Common exceptions should have a root cause action to be logged and the return value to pass along.
                    returnCode = (setupException as CommonException).returnCode;
                    exceptionDesc = "Common Exception Occurred - " + setupException.Message;
                }
                else
                {
                    returnCode = CommonReturnCode.ErrGeneral;
                    exceptionDesc = "Exception Occurred - " + setupException.Message + ".";
                }

                // NLog handles all logging.
                Logger localLogger = LogManager.GetCurrentClassLogger();
                if (localLogger != null)
                    localLogger.Error(exceptionDesc);
            }
            finally
            {
                // Little track keeping here, the outFlags is just a bit mask
                outFlags = localFlags;
            }
            return returnCode;
        }

        /// <summary>
        /// Both arguments are ignored. Returns null before setup and after a successful teardown.
        /// </summary>
        public static object GetProcessorInstance(Dictionary<String, String> instanceArguments, object initObj)
        {
            object returnObj = null;

            lock (_singletonGuard)
            {
                // Return back the Singleton
                returnObj = _P11CSPSCardInstance;
            }
            return returnObj;
        }

        /// <summary>
        /// Always ErrNotSupported. The shared instance is released only through TearDownProcessor.
        /// </summary>
        public static CommonReturnCode ReleaseProcessorInstance(ref object instance)
        {
            // Not Implemented
            return CommonReturnCode.ErrNotSupported;
        }

        // Singleton peform tear down.
        public static CommonReturnCode TearDownProcessor()
        {
            CommonReturnCode returnCode = CommonReturnCode.Success;

            try
            {
                // Tear down the singleton interface for the P11CSPSCard/InsertCard Core Class
                lock (_singletonGuard)
                {
                    if (_P11CSPSCardInstance != null)
                    {
                        returnCode = _P11CSPSCardInstance.UninitializeProcessor();
                        if (returnCode != CommonReturnCode.Success)
                            throw new CommonException("Failed to uninitialize the P11CSPKeyContainerGemaltoProcessor", returnCode);

                        // Cleared only after UninitializeProcessor succeeds. On failure the
                        // instance stays published, so GetProcessorInstance still returns it and
                        // TearDownProcessor can be called again.
                        _P11CSPSCardInstance = null;
                    }
                }
            }
            catch (Exception setupException)
            {
                string exceptionDesc = null;

                // Determine what type of exception we have and setup the return value and exception message to be logged
                if (setupException.GetType() == typeof(CommonException))
                {
                    // Common exceptions should have a root cause action to be logged and the return value to pass along.
                    returnCode = (setupException as CommonException).returnCode;
                    exceptionDesc = "Common Exception Occurred - " + setupException.Message;
                }
                else
                {
                    returnCode = CommonReturnCode.ErrGeneral;
                    exceptionDesc = "Exception Occurred - " + setupException.Message + ".";
                }

                // NLog handles all logging.
                Logger localLogger = LogManager.GetCurrentClassLogger();
                if (localLogger != null)
                    localLogger.Error(exceptionDesc);
            }
            return returnCode;
        }
    }
}
