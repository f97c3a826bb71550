#pragma warning disable CS1591

namespace Telreria.Shared.REST {
    using System;
    using System.IO;
    using System.Net.Http;
    using System.Web;
    using Telreria;
    
    
    public class TechIDHost : RESTClient {
        
        public TechIDHost.Tech tech;
        
        public TechIDHost.Domain domain;
        
        public TechIDHost.Release release;
        
        public TechIDHost.WordList wordlist;
        
        public TechIDHost.Login login;
        
        public TechIDHost.Elevate elevate;
        
        public string Name = "";
        
        public RSA DomainRSA = new RSA();

        private DateTime CH_Time = DateTime.MinValue;

        private DateTime DS_Time = DateTime.MinValue;

        public TechIDHost(string clientGuid, string hostAddress = "") : 
                base("", 30D) {
            string hostAdd = "";
            if (string.IsNullOrWhiteSpace(hostAddress)) {
                hostAdd = this.GetHostAddress((clientGuid ?? ""), "");
            }
            else {
                hostAdd = hostAddress;
                if (RESTClient.HostAddressClientGuidCache.ContainsKey(clientGuid)) {
                    RESTClient.HostAddressClientGuidCache[clientGuid] = hostAdd;
                }
                else {
                    RESTClient.HostAddressClientGuidCache.Add(clientGuid, hostAdd);
                }
            }
            this.Setup(hostAdd, 10D);
            if ((this.nvc["ClientGuid"] != clientGuid)) {
                this.nvc.Remove("ClientGuid");
                this.nvc.Add("ClientGuid", clientGuid);
            }
            this.nvc.Add("DomainGuid", "");
            this.tech = new TechIDHost.Tech(this);
            this.domain = new TechIDHost.Domain(this);
            this.release = new TechIDHost.Release(this);
            this.wordlist = new TechIDHost.WordList(this);
            this.login = new TechIDHost.Login(this);
            this.elevate = new TechIDHost.Elevate(this);
        }
        
        public TechIDHost(TechIDHost ch) : 
                base((ch.BaseAddress == null ? "" : ch.BaseAddress.ToString()), 30D) {
            this.nvc = System.Web.HttpUtility.ParseQueryString(string.Empty);
            foreach (string s in ch.nvc.AllKeys) {
                this.nvc.Add(s, ch.nvc[s]);
            }
            this.tech = new TechIDHost.Tech(this);
            this.domain = new TechIDHost.Domain(this);
            this.wordlist = new TechIDHost.WordList(this);
            this.release = new TechIDHost.Release(this);
            this.login = new TechIDHost.Login(this);
            this.elevate = new TechIDHost.Elevate(this);
            this.CH_Time = ch.CH_Time;
            this.DS_Time = ch.DS_Time;
        }
        
        public override void SetLastStatusCode(HttpResponseMessage response, string location) {
            base.SetLastStatusCode(response, location);
        }
        
        public System.Guid DomainGuid {
            get {
                System.Guid.TryParse(this.nvc.Get("DomainGuid"), out System.Guid domainGuid);
                return domainGuid;
            }
            set {
                this.nvc.Remove("DomainGuid");
                this.nvc.Add("DomainGuid", value.ToString());
            }
        }
        
        public System.Guid ClientGuid {
            get {
                return System.Guid.Parse((this.nvc.Get("ClientGuid") ?? ""));
            }
        }
        
        public string DomainPrivateKey {
            get {
                return this.DomainRSA.PrivateKey;
            }
            set {
                this.DomainRSA.PrivateKey = value;
            }
        }
        
        public string DomainPublicKey {
            get {
                return this.DomainRSA.PublicKey;
            }
        }
        
        public void Sign(string content) {
            string sig = this.DomainRSA.CreateSignature(content, true);
            this.nvc.Remove("Signature");
            this.nvc.Add("Signature", sig);
        }

        /// <summary>
        /// Signs the request with the current server time and the endpoint.
        /// </summary>
        public void SignTheTime(string endpoint) {
            string time = this.GetTimeStr();

            string sig = this.DomainRSA.CreateSignature(time + " *** " + endpoint.ToLower(), true);
            this.nvc.Remove("Signature");
            this.nvc.Add("Signature", sig);
            this.nvc.Remove("Time");
            this.nvc.Add("Time", time);
        }
        
        public void RemoveSignature() {
            this.nvc.Remove("Signature");
            this.nvc.Remove("Time");
        }
        
        public string Put(string endpoint, string data) {
            int retries = 2;
            for (int x = 1; (x <= retries); x++) {
                try {
                    HttpContent content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
                    this.Sign(data);
                    return this.Put(endpoint, content);
                }
                catch (Exception) {
                    if ((x == retries)) {
                        throw;
                    }
                    System.Threading.Thread.Sleep(2000);
                }
                finally {
                    this.RemoveSignature();
                }
            }
            throw new Exception($"Failed to reach server in {retries} tries during calls to {endpoint}");
        }
        
        public string Post(string endpoint, string data) {
            int retries = 2;
            for (int x = 1; (x <= retries); x++) {
                try {
                    HttpContent content = new StringContent(data, System.Text.Encoding.UTF8, "application/json");
                    this.Sign(data);
                    return this.Post(endpoint, content);
                }
                catch (Exception) {
                    if ((x == retries)) {
                        throw;
                    }
                    System.Threading.Thread.Sleep(2000);
                }
                finally {
                    this.RemoveSignature();
                }
            }
            throw new Exception($"Failed to reach server in {retries} tries during calls to {endpoint}");
        }
        
        public string GetTimeStr() {
            return this.GetTime().ToString("yyyy - MM - dd HH:mm:ss");
        }
        
        public System.DateTime GetTime() {
            string ct = "";
            if ((this.CH_Time == System.DateTime.MinValue)) {
                ct = this.Get("/management/time", null);
                this.CH_Time = System.DateTime.Parse(ct);
                this.DS_Time = System.DateTime.Now;
                return this.CH_Time;
            }
            else {
                System.TimeSpan ts = (System.DateTime.Now - this.DS_Time);
                return (this.CH_Time + ts);
            }
        }
        
        public string GetTimeFromServer() {
            return this.Get("/management/time", null);
        }
        
        public void DownloadFile(string fileUrl, string destinationPath, System.Converter<Stream, Stream> fileConverter = null) {
            using (HttpResponseMessage response = this.client.GetAsync(fileUrl).Result) {
                response.EnsureSuccessStatusCode();
                using (Stream input = response.Content.ReadAsStreamAsync().Result) {
                    using (Stream output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        Stream final = (fileConverter != null ? fileConverter(input) : null);
                        if ((final == null)) {
                            final = input;
                        }
                        final.CopyTo(output);
                        return;
                    }
                }
            }
        }
        
        public class WordList {
            
            private TechIDHost techIDHost;
            
            public WordList(TechIDHost ch) {
                this.techIDHost = ch;
            }
            
            public string GetList() {
                return this.techIDHost.Get("/wordlist/list", null);
            }
            
            public string GetListHash() {
                return this.techIDHost.Get("/wordlist/hash", null);
            }
        }
        
        public class Domain {
            
            private TechIDHost techIDHost;

            public Domain(TechIDHost techIDHost) {
                this.techIDHost = techIDHost;
            }

            public int GetMinutesSinceLastChange() {
                string answer = this.techIDHost.Get("/domain/lastchange", null);
                if ((answer == "unknown")) {
                    return 9999;
                }
                int mins = 0;
                if (int.TryParse(answer, out mins)) {
                    return mins;
                }
                return 9999;
            }
            
            public System.DateTime GetTechIDHostDateTimeOfLastChange(out int mslc) {
                string answer = this.techIDHost.Get("/domain/lastchanged_datetime", null);
                RESTData.LastChangeResult lcr = this.techIDHost.Deserialize<RESTData.LastChangeResult>(answer, new RESTData.LastChangeResult());
                mslc = lcr.MinutesSinceLastChange;
                return lcr.TechIDHostLastChangeDateTime;
            }
            
            public bool PostStatus(string status, bool isError) {
                if ((this.techIDHost.DomainGuid != System.Guid.Empty)) {
                    RESTData.DomainStatus ds = new RESTData.DomainStatus();
                    ds.Status = status;
                    ds.MachineDateTime = System.DateTime.SpecifyKind(System.DateTime.Now, System.DateTimeKind.Unspecified);
                    ds.IsError = isError;
                    string jsonPacket = JSON.Serialize<RESTData.DomainStatus>(ds);
                    HttpContent content = new StringContent(jsonPacket, System.Text.Encoding.UTF8, "application/json");
                    this.techIDHost.Sign(jsonPacket);
                    string returnValue = this.techIDHost.Post("/domain/status", content);
                    RESTData.SimpleReturn ret = this.techIDHost.Deserialize<RESTData.SimpleReturn>(returnValue, new RESTData.SimpleReturn());
                    this.techIDHost.RemoveSignature();
                    return ret.Success;
                }
                return false;
            }
            
            public bool PostCallURL(string CallURL) {
                if ((this.techIDHost.DomainGuid != System.Guid.Empty)) {
                    HttpContent content = new StringContent(CallURL);
                    this.techIDHost.Sign(CallURL);
                    string returnValue = this.techIDHost.Post("/domain/callurl", content);
                    RESTData.SimpleReturn ret = this.techIDHost.Deserialize<RESTData.SimpleReturn>(returnValue, new RESTData.SimpleReturn());
                    this.techIDHost.RemoveSignature();
                    return ret.Success;
                }
                return false;
            }
            
            public bool PostLink(string FromDomainGuid, string ToDomainGuid) {
                if ((this.techIDHost.DomainGuid != System.Guid.Empty)) {
                    RESTData.DomainLink dl = new RESTData.DomainLink();
                    dl.FromDomainGuid = System.Guid.Parse(FromDomainGuid);
                    dl.ToDomainGuid = System.Guid.Parse(ToDomainGuid);
                    string jsonPacket = JSON.Serialize<RESTData.DomainLink>(dl);
                    HttpContent content = new StringContent(jsonPacket, System.Text.Encoding.UTF8, "application/json");
                    this.techIDHost.Sign(jsonPacket);
                    string returnValue = this.techIDHost.Post("/domain/link", content);
                    RESTData.SimpleReturn ret = this.techIDHost.Deserialize<RESTData.SimpleReturn>(returnValue, new RESTData.SimpleReturn());
                    this.techIDHost.RemoveSignature();
                    return ret.Success;
                }
                return false;
            }
            
            public bool PostDataStorage(string Json) {
                if ((this.techIDHost.DomainGuid != System.Guid.Empty)) {
                    HttpContent content = new StringContent(Json, System.Text.Encoding.UTF8, "application/json");
                    this.techIDHost.Sign(Json);
                    string returnValue = this.techIDHost.Post("/domain/datastorage", content);
                    RESTData.SimpleReturn ret = this.techIDHost.Deserialize<RESTData.SimpleReturn>(returnValue, new RESTData.SimpleReturn());
                    this.techIDHost.RemoveSignature();
                    return ret.Success;
                }
                return false;
            }
            
            public string GetDataStorage() {
                if ((this.techIDHost.DomainGuid != System.Guid.Empty)) {
                    this.techIDHost.SignTheTime("/domain/datastorage");
                    string answer = this.techIDHost.Get("/domain/datastorage", null);
                    this.techIDHost.RemoveSignature();
                    return answer;
                }
                return "";
            }
            
            public RESTData.Domain GetSetup() {
                this.techIDHost.SignTheTime("/domain/setup");
                string domainAnswer = this.techIDHost.Get("/domain/setup", null);
                this.techIDHost.RemoveSignature();
                return this.techIDHost.Deserialize<RESTData.Domain>(domainAnswer, new RESTData.Domain());
            }
            
            public void UpdatePasswordCriteriaFromOptions(RESTData.PasswordCriteria pc, string sPasswordLength, string sWordCount, string sStyle) {
                int PasswordLength;
                if ((((sPasswordLength != "") 
                            && int.TryParse(sPasswordLength, out PasswordLength)) 
                            && ((PasswordLength >= 8) 
                            && (PasswordLength <= 128)))) {
                    pc.Length = PasswordLength;
                }
                int WordCount;
                if ((((sWordCount != "") 
                            && int.TryParse(sWordCount, out WordCount)) 
                            && ((WordCount >= 2) 
                            && (WordCount <= 20)))) {
                    pc.WordCount = WordCount;
                }
                if ((sStyle != "")) {
                    pc.Style = sStyle;
                }
            }
            
            public RESTData.Domain GetOtherSetup(string DomainGuid) {
                // will return the server uri, but it will use the new guid, which is what we want
                TechIDHost ch = new TechIDHost(this.techIDHost);
                ch.DomainGuid = System.Guid.Parse(DomainGuid);
                string domainAnswer = ch.Get("/domain/setup", null);
                return ch.Deserialize<RESTData.Domain>(domainAnswer, new RESTData.Domain());
            }
            
            public int PostOption(string Name, string Value) {
                RESTData.DomainOption opt = new RESTData.DomainOption();
                opt.Name = Name;
                opt.Value = Value;
                opt.CentralHostDateTime = this.techIDHost.GetTime();
                opt.MachineDateTime = System.DateTime.Now;
                string json = JSON.Serialize<RESTData.DomainOption>(opt);
                HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                this.techIDHost.Sign(json);
                string answer = this.techIDHost.Post("/domain/info/option", content);
                RESTData.DomainOption opt2 = this.techIDHost.Deserialize<RESTData.DomainOption>(answer, new RESTData.DomainOption());
                this.techIDHost.RemoveSignature();
                if (((opt2.Name == opt.Name) 
                            && (opt2.Value == opt.Value))) {
                    return 1;
                }
                return 0;
            }
            
            public int PostInfo(string DomainName, string MachineName, string AccountType, string FriendlyName, string RmmName, string OU, string UserName, string DisplayName, string AccountDescription, string AgentType, string DomainPublicKey) {
                RESTData.Domain dom = new RESTData.Domain();
                dom.DomainGuid = this.techIDHost.DomainGuid;
                dom.MachineDateTime = System.DateTime.Now;
                dom.MachineName = MachineName;
                dom.Name = DomainName;
                dom.LocalMachineAccounts = (AccountType == "LocalMachine");
                dom.AccountType = AccountType;
                dom.FriendlyName = FriendlyName;
                dom.RmmName = RmmName;
                dom.Version = Consts.Version;
                dom.OU = OU;
                dom.UserName = UserName;
                dom.DisplayName = DisplayName;
                dom.AccountDescription = AccountDescription;
                dom.AgentType = AgentType;
                dom.PublicKey = DomainPublicKey;
                string json = JSON.Serialize<RESTData.Domain>(dom);
                HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                this.techIDHost.Sign(json);
                string answer = this.techIDHost.Post("/domain/info", content);
                RESTData.SimpleReturn ret = this.techIDHost.Deserialize<RESTData.SimpleReturn>(answer, new RESTData.SimpleReturn());
                this.techIDHost.RemoveSignature();
                return ((ret.Success == false) ? 0 : 1);
            }
            
            public int PostInfo(string Name, string MachineName, string DomainPublicKey) {
                RESTData.Domain dom = new RESTData.Domain();
                dom.DomainGuid = this.techIDHost.DomainGuid;
                dom.MachineDateTime = System.DateTime.Now;
                dom.MachineName = MachineName;
                dom.Name = Name;
                dom.Version = Consts.Version;
                dom.PublicKey = DomainPublicKey;
                string json = JSON.Serialize<RESTData.Domain>(dom);
                string answer = this.techIDHost.Post("/domain/info2", json);
                RESTData.SimpleReturn ret = this.techIDHost.Deserialize<RESTData.SimpleReturn>(answer, new RESTData.SimpleFailure("Fail"));
                this.techIDHost.RemoveSignature();
                return ((ret.Success == false) ? 0 : 1);
            }
            
            public RESTData.SimpleReturn PostNew() {
                RESTData.Domain domain = new RESTData.Domain();
                domain.DomainGuid = this.techIDHost.DomainGuid;
                domain.MachineDateTime = System.DateTime.Now;
                domain.PublicKey = this.techIDHost.DomainRSA.PublicKey;
                domain.MachineName = System.Environment.MachineName;
                domain.Version = Consts.Version;
                string json = JSON.Serialize<RESTData.Domain>(domain);
                HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                this.techIDHost.Sign(json);
                string answer = this.techIDHost.Post("/domain/new", content);
                RESTData.SimpleReturn ret = this.techIDHost.Deserialize<RESTData.SimpleReturn>(answer, new RESTData.SimpleFailure("Fail"));
                this.techIDHost.RemoveSignature();
                return ret;
            }

            public System.Collections.Generic.List<RESTData.JITAccountRequestInfo> GetJITAccountRequestList() {
                this.techIDHost.SignTheTime("/domain/account_request/list");
                string jit = this.techIDHost.Get("/domain/account_request/list", null);
                var x = this.techIDHost.Deserialize<System.Collections.Generic.List<RESTData.JITAccountRequestInfo>>(jit, new System.Collections.Generic.List<RESTData.JITAccountRequestInfo>());
                this.techIDHost.RemoveSignature();
                return x;
            }

            public string GetAzurePrimaryPublicKey(string type) {
                return this.techIDHost.Get("/domain/azureprimary/publickey/" + type, null);
            }

            public string GetAzurePrimaryCallURL(string type) {
                return this.techIDHost.Get("/domain/azureprimary/callurl/" + type, null);
            }

            public RESTData.SimpleReturn PostAzurePrimary(string BaseCallURL, string PrimaryPublicKey, string type) {
                RESTData.AzurePrimaryAgent info = new RESTData.AzurePrimaryAgent();
                info.BaseCallURL = BaseCallURL;
                info.PublicKey = PrimaryPublicKey;
                var content = new StringContent(JSON.Serialize<RESTData.AzurePrimaryAgent>(info), System.Text.Encoding.UTF8, "application/json");
                string answer = this.techIDHost.Post("/domain/azureprimary/" + type, content);
                return this.techIDHost.Deserialize<RESTData.SimpleReturn>(answer, new RESTData.SimpleDefault());
            }
        }
        
        public class Tech {
            
            private TechIDHost techIDHost;

            public Tech(TechIDHost techIDHost) {
                this.techIDHost = techIDHost;
            }

            public async System.Threading.Tasks.Task<System.Collections.Generic.List<RESTData.Tech>> GetListAsync() {
                string json = await this.techIDHost._Get("/tech/list");
                return this.techIDHost.Deserialize<System.Collections.Generic.List<RESTData.Tech>>(json, new System.Collections.Generic.List<RESTData.Tech>());
            }
            
            public System.Collections.Generic.List<RESTData.Tech> GetList() {
                string json = this.techIDHost.Get("/tech/list", null);
                return this.techIDHost.Deserialize<System.Collections.Generic.List<RESTData.Tech>>(json, new System.Collections.Generic.List<RESTData.Tech>());
            }
            
            public string GetClientOption(string optionName) {
                return this.techIDHost.Get("/tech/option/" + optionName, null);
            }
            
            public System.Collections.Generic.Dictionary<string, string> GetClientOptions() {
                string json = this.techIDHost.Get("/tech/options/all", null);
                return this.techIDHost.Deserialize<System.Collections.Generic.Dictionary<string, string>>(json, new System.Collections.Generic.Dictionary<string, string>());
            }
            
            public System.Collections.Generic.List<RESTData.Tech> GetDomainSpecificList_old() {
                this.techIDHost.SignTheTime("/tech/domain_specific_list");
                string json = this.techIDHost.Get("/tech/domain_specific_list", null);
                this.techIDHost.RemoveSignature();
                return this.techIDHost.Deserialize<System.Collections.Generic.List<RESTData.Tech>>(json, new System.Collections.Generic.List<RESTData.Tech>());
            }
            
            public System.Collections.Generic.List<RESTData.Tech> GetDomainSpecificList() {
                this.techIDHost.SignTheTime("/tech/domain_specific_type_specific_list");
                string json = this.techIDHost.Get("/tech/domain_specific_type_specific_list", null);
                this.techIDHost.RemoveSignature();
                return this.techIDHost.Deserialize<System.Collections.Generic.List<RESTData.Tech>>(json, new System.Collections.Generic.List<RESTData.Tech>());
            }
            
            public bool SaveAccountInfo(RESTData.AccountInfo ai) {
                string json = JSON.Serialize<RESTData.AccountInfo>(ai);
                int retries = 2;
                for (int x = 1; (x <= retries); x++) {
                    try {
                        HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                        this.techIDHost.Sign(json);
                        string returnValue = this.techIDHost.Put("/tech/account_info", content);
                        RESTData.SimpleReturn ret = this.techIDHost.Deserialize<RESTData.SimpleReturn>(returnValue, new RESTData.SimpleDefault());
                        this.techIDHost.RemoveSignature();
                        return ret.Success;
                    }
                    catch (Exception) {
                        if ((x == retries)) {
                            throw;
                        }
                    }
                }
                throw new Exception($"Failed to reach server in {retries} tries during SaveAccountInfo");
            }
            
            public bool ClearAllOthersAccountInfo(System.Collections.Generic.List<RESTData.Tech> Techs) {
                string json = JSON.Serialize<System.Collections.Generic.List<RESTData.Tech>>(Techs);
                HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                this.techIDHost.Sign(json);
                string returnValue = this.techIDHost.Put("/tech/clear_all_others_account_info", content);
                RESTData.SimpleReturn ret = this.techIDHost.Deserialize<RESTData.SimpleReturn>(returnValue, new RESTData.SimpleDefault());
                this.techIDHost.RemoveSignature();
                return ret.Success;
            }
            
            public RESTData.SimpleReturn PostAccountInfoSecondFactor(string TechName, int TechID, string EncryptedSecondFactor) {
                RESTData.AccountInfo tai = new RESTData.AccountInfo();
                tai.TechName = TechName;
                tai.EncryptedSecondFactor = EncryptedSecondFactor;
                tai.TechId = TechID;
                string json = JSON.Serialize<RESTData.AccountInfo>(tai);
                HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                this.techIDHost.Sign(json);
                string returnValue = this.techIDHost.Put("/tech/account_info/secondfactor", content);
                RESTData.SimpleReturn ret = this.techIDHost.Deserialize<RESTData.SimpleReturn>(returnValue, new RESTData.SimpleDefault());
                this.techIDHost.RemoveSignature();
                return ret;
            }
        }
        
        public class Release {
            
            private TechIDHost techIDHost;

            public Release(TechIDHost techIDHost) {
                this.techIDHost = techIDHost;
            }

            public RESTData.ReleaseInformation GetLatestVersion(string product, string platform, string stability) {
                if ((Consts.ReleasePlatform.Valid(platform) == false)) {
                    throw new Exception("Invalid platform (" + platform + ")");
                }
                if ((Consts.ReleaseProduct.Valid(product) == false)) {
                    throw new Exception("Invalid product (" + product + ")");
                }
                if ((Consts.ReleaseStability.Valid(stability) == false)) {
                    throw new Exception("Invalid stability (" + stability + ")");
                }
                string json = this.techIDHost.Get($"/release/{product}/{platform}/{stability}", null);
                return this.techIDHost.Deserialize<RESTData.ReleaseInformation>(json, new RESTData.ReleaseInformation());
            }
        }
        
        public class Login {
            
            private TechIDHost techIDHost;
            
            public Login(TechIDHost techIDHost) {
                this.techIDHost = techIDHost;
            }
            
            public System.Collections.Generic.List<string> GetAccountList(System.Guid ToDomainGuid) {
                this.techIDHost.SignTheTime($"/login/account/list/{ToDomainGuid}");
                string json = this.techIDHost.Get($"/login/account/list/{ToDomainGuid}", null);
                this.techIDHost.RemoveSignature();
                return this.techIDHost.Deserialize<System.Collections.Generic.List<string>>(json, new System.Collections.Generic.List<string>());
            }
            
            public RESTData.AccountInfoRequest GetAccountInfo(string TechName, System.Guid ToDomainGuid) {
                RESTData.AccountInfoRequest air = new RESTData.AccountInfoRequest();
                air.Domain = new RESTData.Domain();
                air.Domain.DomainGuid = this.techIDHost.DomainGuid;
                air.ToDomain = new RESTData.Domain();
                air.ToDomain.DomainGuid = ToDomainGuid;
                air.RequestPublicKey = this.techIDHost.DomainPublicKey;
                string json = JSON.Serialize<RESTData.AccountInfoRequest>(air);
                HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                this.techIDHost.Sign(json);
                string answer = this.techIDHost.Put(("/login/account/info/request/" + HttpUtility.UrlEncode(TechName)), content);
                this.techIDHost.RemoveSignature();
                return this.techIDHost.Deserialize<RESTData.AccountInfoRequest>(answer, new RESTData.AccountInfoRequest());
            }
        }
        
        public class Elevate {
            
            private TechIDHost techIDHost;
            
            public Elevate(TechIDHost techIDHost) {
                this.techIDHost = techIDHost;
            }
            
            public RESTData.ElevateRequest PutElevateRequest(RESTData.ElevateRequest request) {
                string json = JSON.Serialize<RESTData.ElevateRequest>(request);
                HttpContent content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                this.techIDHost.Sign(json);
                string answer = this.techIDHost.Put("/elevate/request", content);
                this.techIDHost.RemoveSignature();
                return this.techIDHost.Deserialize<RESTData.ElevateRequest>(answer, new RESTData.ElevateRequest());
            }

            public void DownloadBrandingImage(string filename, string destinationPath) {
                this.techIDHost.DownloadFile($"/tech/image/{filename}", destinationPath);
            }
        }
    }
}
