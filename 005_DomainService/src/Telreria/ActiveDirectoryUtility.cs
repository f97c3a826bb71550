// ActiveDirectoryUtility.cs — Helpers for cleaning and validating Active Directory account names.

using System.Security.Principal;
using System.DirectoryServices.AccountManagement;

namespace Telreria
{
    public static class ActiveDirectoryUtility
    {
        /// <summary>
        /// Strips only newline, carriage return, space and tab, so other whitespace characters
        /// survive. Because it calls Replace directly, a null input throws NullReferenceException.
        /// </summary>
        public static string RemoveAllWhiteSpace(this string dirty) => dirty.Replace("\n", "").Replace("\r", "").Replace(" ", "").Replace("\t", "");

        /// <summary>
        /// Whitespace is removed first, then the text is cut to 100 characters, then the listed
        /// characters are deleted. The result can therefore be shorter than 100: a 105-character
        /// input with 10 commas in its first 100 characters ends up 90 long.
        /// </summary>
        public static string SanitizeForActiveDirectoryName(this string dirty)
        {
            var output = RemoveAllWhiteSpace(dirty);

            // Enforce maximum length of 100
            if (output.Length > 100)
                output = output.Substring(0, 100);

            // Remove unsafe characters
            output = output.Replace("\"", "");
            output = output.Replace("\\", "");
            output = output.Replace("/", "");
            output = output.Replace("[", "");
            output = output.Replace("]", "");
            output = output.Replace(":", "");
            output = output.Replace(";", "");
            output = output.Replace("|", "");
            output = output.Replace("=", "");
            output = output.Replace("=", "");
            output = output.Replace(",", "");
            output = output.Replace("+", "");
            output = output.Replace("*", "");
            output = output.Replace("?", "");
            output = output.Replace("<", "");
            output = output.Replace(">", "");
            output = output.Replace("@", "");

            return output;
        }        

        /// <summary>
        /// Cuts the name to 20 characters and then drops any trailing dots, so
        /// "abcdefghijklmnopqrs.x" becomes "abcdefghijklmnopqrs". A name made only of dots becomes
        /// empty, and a null input throws.
        /// </summary>
        public static string MakeSAMAccountName(string accountName)
        { 
            string accountNameSAM; 
            accountNameSAM = accountName.Length > 20 ? accountName.Substring(0, 20) : accountName;

            // Remove trailing dots
            while (accountNameSAM.EndsWith("."))
            {
                accountNameSAM = accountNameSAM.Substring(0, accountNameSAM.Length - 1);
            }

            return accountNameSAM; 
        }

        /// <summary>
        /// Accepts letters, digits, '.' and '_'. char.IsLetter and char.IsDigit also accept
        /// non-ASCII letters and digits, and an empty string returns true.
        /// </summary>
        public static bool IsValidActiveDirectoryName(string username)
        {
            foreach (char c in username)
            {
                var valid = false;
                if (char.IsDigit(c))
                    valid = true;

                if (char.IsLetter(c))
                    valid = true;

                if (c == '.')
                    valid = true;

                if (c == '_')
                    valid = true;

                if (!valid)
                    return false;
            }

            return true;
        }
    }
}
