using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using Telreria;

namespace DomainService
{
    /// <summary>
    /// An existing account whose password the agent rotates and hands to the instance's techs.
    /// </summary>
    public class SharedUser
    {
        readonly string userName;
        readonly List<RESTData.Tech> techs;

        public SharedUser(string userName, List<RESTData.Tech> techs)
        {
            this.userName = userName;
            this.techs = techs;
        }

        public List<RESTData.Tech> Techs => techs;

        static ContextType Context => LocalDataStore.GetStringValue("AccountType") == Consts.AccountType.SharedDomain ? ContextType.Domain : ContextType.Machine;

        public bool UserExists()
        {
            using (var context = new PrincipalContext(Context))
            using (var user = UserPrincipal.FindByIdentity(context, userName))
                return user != null;
        }

        /// <summary>Gives the account a new password by the criteria and returns it.</summary>
        public string UpdatePassword(RESTData.PasswordCriteria pc, List<string> words)
        {
            using (var context = new PrincipalContext(Context))
            using (var user = UserPrincipal.FindByIdentity(context, userName))
            {
                if (user == null) throw new Exception("User (" + userName + ") does not exist");
                string password = User.NewPassword(pc, words);
                user.SetPassword(password);
                user.Save();
                return password;
            }
        }
    }
}
