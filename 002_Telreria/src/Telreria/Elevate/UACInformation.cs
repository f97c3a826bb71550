using System;
using System.Text.Json;
using System.IO;
using System.Security.Principal;

namespace Telreria.Elevate
{
    public class UACInformationRequest
    {
        public String Type = "UAC";
        public String UUID = "";
		public String Reason = "";



	}



	public class UACInformationResponse
	{
		public bool ValidReply;
		public bool CanExecute;
		public UACTempAdmin Account;
		public String Path = "";
		public String Message = "";
	}



	public static class UACInformant
	{
        public static bool WCPIsEnabled()
        {
            // Only a stored value of exactly 1 enables the switch; any other value reads as
            // disabled.
            return 1 == LocalDataStore.GetIntValue("WCP");
        }
		

        /// <summary>
        /// The default discards every message, so logging stays silent until a caller assigns its
        /// own delegate.
        /// </summary>
        public static Action<string> DefaultDebugLog = msg => { };
	}

}
