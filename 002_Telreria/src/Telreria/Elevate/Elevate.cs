/*
 * Plain data holders for a UAC elevation exchange: a request with an identifier and reason, and a
 * response reporting validity, approval or denial, plus optional temporary admin credentials.
 */
using System;
using System.Security;

namespace Telreria.Elevate
{
    public class old_UACInformationRequest
    {
        public string Type = "UAC";
        public string UUID = "";
        public string Reason = "";
    }
    public class old_UACInformationResponse
    {
        public bool ValidReply = false;
        public bool Approved = false;
        public bool Denied = false;
        /// <summary>
        /// Defaults to null, so callers must check it before reading credentials.
        /// </summary>
        public UACTempAdmin Account = null;
        public string Path = "";
        public string Message = "";
    }
    public class UACTempAdmin
    {
        public string UserName = "";
        public string Password = "";
    }
}
