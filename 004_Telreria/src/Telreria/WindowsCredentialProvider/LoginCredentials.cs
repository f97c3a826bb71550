/*
 * A status plus user name, password and account type, all plain strings that start empty.
 */
using System;

namespace Telreria.WindowsCredentialProvider
{
    public class LoginCredentials
    {
        public String Status = "";
        public String UserName = "";
        public String Password = "";
        public string AccountType = "";
    }
}
