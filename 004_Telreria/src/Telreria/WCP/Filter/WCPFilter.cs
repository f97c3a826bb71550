using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using CredentialProvider.Interop;
using System.Runtime.CompilerServices;
using Telreria.WindowsCredentialProvider;

namespace Telreria.WCP.Filter
{
    [ComVisible(true)]
    [Guid(IDs.Filter)]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId(Names.Filter)]
    public class WCPFilter : ICredentialProviderFilter
    {
        /// <summary>
        /// Our own ClassID to properly handle decision in Filter.
        /// </summary>
        private static readonly Guid DorriRiaClsid = new Guid(IDs.Elevate);

        /// <summary>
        ///  Telreria specific code, used to handle stop and restart of agent to set log level
        /// </summary>
        public static void RetrieveLogLevel()
        {
            // see about a new logging level
            string logLevel = LocalDataStore.GetStringValue("LogLevel");
            // Only non-numeric names such as level strings are applied; numeric values and unknown
            // names leave the current level unchanged.
            if (logLevel != "" && !int.TryParse(logLevel, out _))
            {
                BasicLogger.LogLevels newLogLevel = BasicLogger.LogLevelFromString(logLevel);
                if (newLogLevel != BasicLogger.LogLevels.Unspecified)
                    BasicLogger.CurrentLogLevel = newLogLevel;
            }

            // These retention and size limits are reset every time the log level is read, which
            // happens on each Filter call.
            BasicLogger.DaysToKeepLogsUncompressed = 5;
            BasicLogger.DaysToKeepLogsCompressed = 90;
            BasicLogger.MaxLogFileSize = 25000000;
        }


        /// <summary>
        /// Decide which providers are allowed.  In credential prompts that enumerate administrators only
        /// the DorriRia provider is allowed, otherwise DorriRia is hidden and all others allowed.
        /// </summary>
        /// <param name="cpus"></param>
        /// <param name="dwFlags"></param>
        /// <param name="rgclsidProviders"></param>
        /// <param name="rgbAllow"></param>
        /// <param name="cProviders"></param>
        /// <returns></returns>
        public int Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags, ref Guid rgclsidProviders, ref int rgbAllow, uint cProviders)
        {
            BasicLogger logger = new BasicLogger("TechIDAgent", "filter", BasicLogger.LogLevels.Info, "", true, true);

            // get logging level, etc.
            RetrieveLogLevel();
            logger.Log("Version " + Telreria.Consts.Version + " - " + "Unsafe.Add", BasicLogger.LogLevels.Trace);

            logger.LogMethodCall(BasicLogger.LogLevels.Trace);

            logger.LogParameter("cpus", cpus, BasicLogger.LogLevels.Trace);
            logger.LogParameter("dwFlags", dwFlags, BasicLogger.LogLevels.Trace);
            try
            {
                // rgclsidProviders and rgbAllow are native arrays of length cProviders passed by
                // reference to their first element; Unsafe.Add indexes into them. Nothing checks
                // the bounds, so cProviders must not exceed the real length.
                for (int i = 0; i < cProviders; i++)
                {
                    Guid rgclsidProvider = Unsafe.Add(ref rgclsidProviders, i);

                    ref int allowProvider = ref Unsafe.Add(ref rgbAllow, i);

                    logger.Log($"Looking at {rgclsidProvider}", BasicLogger.LogLevels.Trace);
                    // Each provider is allowed first and then possibly denied, so every entry is
                    // written whether or not it was denied before.
                    allowProvider = 1; // Allow by default

                    bool isElevationPrompt = false;
                    // The admin-enumerating CredUI prompt is the elevation case, where every tile
                    // except this product's own is hidden.
                    if (cpus == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CREDUI && (dwFlags & (uint)WINVISTA_CREDUI_FLAGS.CREDUIWIN_ENUMERATE_ADMINS) > 0)
                        isElevationPrompt = true;

                    if (isElevationPrompt && rgclsidProvider != DorriRiaClsid)
                    {
                        logger.Log($"NOT allowing {rgclsidProvider}", BasicLogger.LogLevels.Trace);
                        allowProvider = 0;
                    }

                    // Outside that prompt, the product's elevation tile is always hidden.
                    if (rgclsidProvider == DorriRiaClsid && !isElevationPrompt)
                    {
                        logger.Log("NOT allowing DorriRia", BasicLogger.LogLevels.Trace);
                        allowProvider = 0;
                    }
                }

                return HResultValues.S_OK;
            }
            catch (Exception ex)
            {
                // An exception part way through leaves the entries already processed with their
                // new values.
                logger.Log("Exception during Filter at " + ex.Message, BasicLogger.LogLevels.Error);
                return HResultValues.E_FAIL;
            }
        }

        /// <summary>
        /// Method that is we do not implement in all cases.  Should not be called, so return not-implemented.
        /// </summary>
        /// <param name="pcpcsIn"></param>
        /// <param name="pcpcsOut"></param>
        /// <returns></returns>
        public int UpdateRemoteCredential(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut)
        {
            pcpcsOut = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            return HResultValues.E_NOTIMPL;
        }
    }
}
