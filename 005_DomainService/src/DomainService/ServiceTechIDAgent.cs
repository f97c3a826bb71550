using System;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Threading;
using Telreria;
using Telreria.Shared;
using Telreria.Shared.REST;
using Telreria.WindowsCredentialProvider;

namespace DomainService
{
    /// <summary>
    /// The agent's Windows service, TechIDAgent, and the statics the command line shares with it:
    /// the agent's log and the TechIDHost built from the current store category.
    /// </summary>
    public partial class ServiceTechIDAgent : ServiceBase
    {
        public static BasicLogger BasicLogger = new BasicLogger("TechIDAgent", "agent", BasicLogger.LogLevels.Info);

        /// <summary>Held while the store's base category is switched, by the scan and the pipe workers.</summary>
        static readonly object StoreLock = new object();

        Thread runnerThread;
        TwoPipeServer brandingPipe;
        TwoPipeServer elevatePipe;

        public ServiceTechIDAgent()
        {
            ServiceName = "TechIDAgent";
        }

        /// <summary>Serves the ELEVATEBRANDING and ELEVATE pipes and starts the run loop.</summary>
        protected override void OnStart(string[] args)
        {
            Log("Service starting, version " + Consts.Version, BasicLogger.LogLevels.Info);
            StopRequested.Reset();
            // The clients, TechIDNotify and the elevate tile, run as the signed-in user.
            brandingPipe = new TwoPipeServer(Consts.AgentPipeNameBranding, BrandingWorker, allow_admin: true, allow_all: true);
            elevatePipe = new TwoPipeServer(Consts.AgentPipeNameElevate, ElevateWorker, allow_admin: true, allow_all: true);
            runnerThread = new Thread(() => Runner(false, false)) { IsBackground = true, Name = "Runner" };
            runnerThread.Start();
        }

        protected override void OnStop()
        {
            Log("Service stopping", BasicLogger.LogLevels.Info);
            StopRequested.Set();
            runnerThread?.Join(TimeSpan.FromSeconds(30));
            brandingPipe?.Dispose();
            elevatePipe?.Dispose();
        }

        /// <summary>"CompanyName" and "ElevateIcon" from the local branding that BrandingUpdater keeps.</summary>
        public static string BrandingWorker(string request)
        {
            switch (request)
            {
                case Consts.Branding.CompanyName: return Branding.GetCompanyName() ?? "";
                case Consts.Branding.ElevateIcon: return Branding.GetElevateIconFilePath() ?? "";
                default: return "";
            }
        }

        /// <summary>
        /// Passes a RESTData.ElevateRequest (JSON) from the elevate tile to the central host and
        /// returns its answer. An approved answer gets the DorriRia account's credentials; until
        /// that account is ready the answer stays pending, and the tile asks again.
        /// </summary>
        public static string ElevateWorker(string json)
        {
            try
            {
                RESTData.ElevateRequest request = JSON.Deserialize<RESTData.ElevateRequest>(json);
                request.MachineName = Environment.MachineName;
                TechIDHost techIDHost;
                lock (StoreLock)
                {
                    LocalDataStore.SetBaseCategory("");
                    techIDHost = BuildTechIDHost();
                }
                RESTData.ElevateRequest answer = techIDHost.elevate.PutElevateRequest(request);
                Log("Elevate request " + answer.ElevateRequestId + " is " + answer.Status, BasicLogger.LogLevels.Info);
                if (answer.Status == Consts.ElevateRequestStatus.approved)
                {
                    if (DorriRiaUserEnabler.GetDorriRiaUser(out string userName, out string password))
                    {
                        answer.AdminUserName = userName;
                        answer.AdminPassword = password;
                    }
                    else
                    {
                        answer.Status = Consts.ElevateRequestStatus.pending;
                    }
                }
                return JSON.Serialize(answer);
            }
            catch (Exception e)
            {
                Log("Elevate request failed: " + e, BasicLogger.LogLevels.Error);
                return "";
            }
        }

        public static void Log(string message, BasicLogger.LogLevels level = BasicLogger.LogLevels.Info)
        {
            BasicLogger.Log(message, level);
        }

        /// <summary>Applies a stored LogLevel name at once; numbers and unknown names are ignored.</summary>
        public static void RetrieveLogLevel()
        {
            string logLevel = LocalDataStore.GetStringValue("LogLevel");
            if (logLevel != "" && !int.TryParse(logLevel, out _))
            {
                BasicLogger.LogLevels level = BasicLogger.LogLevelFromString(logLevel);
                if (level != BasicLogger.LogLevels.Unspecified)
                    BasicLogger.CurrentLogLevel = level;
            }
        }

        /// <summary>
        /// A TechIDHost for the current store category: the root's ClientGuid, the stored
        /// CentralHostAddress, and the category's DomainGuid and private key. A category without a
        /// DomainGuid or key gets a new one, kept for later runs.
        /// </summary>
        public static TechIDHost BuildTechIDHost()
        {
            string clientGuid = LocalDataStore.GetStringValue("", "ClientGuid", true);
            string hostAddress = LocalDataStore.GetStringValue("", "CentralHostAddress", true);
            TechIDHost techIDHost = new TechIDHost(clientGuid, hostAddress);

            if (!Guid.TryParse(LocalDataStore.GetStringValue("DomainGuid"), out Guid domainGuid))
            {
                domainGuid = Guid.NewGuid();
                LocalDataStore.SetStringValue("DomainGuid", domainGuid.ToString());
                Log("New DomainGuid " + domainGuid, BasicLogger.LogLevels.Info);
            }
            techIDHost.DomainGuid = domainGuid;

            DomainKeyHelper keyHelper = new DomainKeyHelper();
            if (string.IsNullOrEmpty(keyHelper.DomainPrivateKey))
            {
                keyHelper.DomainPrivateKey = new RSA(true).PrivateKey;
                Log("New DomainPrivateKey created", BasicLogger.LogLevels.Info);
            }
            techIDHost.DomainPrivateKey = keyHelper.DomainPrivateKey;

            string name = LocalDataStore.GetStringValue("", "Domain", true);
            techIDHost.Name = name != "" ? name : IPGlobalProperties.GetIPGlobalProperties().DomainName;
            return techIDHost;
        }
    }
}
