using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Cryptography;
using Telreria;

namespace DomainService
{
    /// <summary>
    /// An admin account the agent keeps: one per technician of a unique-account instance, named from
    /// the instance's UserName, DisplayName and AccountDescription formats, or (User(true)) the
    /// DorriRia temporary admin account that the elevate flow hands out.
    /// Formats take {Name}, {FirstName}, {LastName}, {Email}, {UserNameAddon} and {Company}.
    /// </summary>
    public class User
    {
        public const string AdministratorsGroup = "Administrators";
        public const string DorriRiaUserName = "DorriRia";

        public string AD_UserName = "";
        public string AD_Password = "";
        /// <summary>Set by CreateOrUpdateUserAccount: a new password was given.</summary>
        public bool PasswordChanged;
        /// <summary>Set by CreateOrUpdateUserAccount: the account was created, enabled or disabled.</summary>
        public bool StateChanged;

        /// <summary>Give an existing account a new password.</summary>
        public bool RotatePassword;
        public bool Enabled = true;
        public RESTData.PasswordCriteria PasswordCriteria = new RESTData.PasswordCriteria();
        public List<string> WordList = new List<string>();

        readonly bool dorriRia;
        readonly ContextType contextType;

        public User(bool dorriRia)
        {
            this.dorriRia = dorriRia;
            contextType = LocalDataStore.GetStringValue("AccountType") == Consts.AccountType.Domain ? ContextType.Domain : ContextType.Machine;
        }

        static string Option(string name) => LocalDataStore.GetStringValue("", name, true);

        /// <summary>The account name for tech, made valid, and short when ForceShortNames is set.</summary>
        public static string MakeUserName(RESTData.Tech tech)
        {
            string format = Option("UserName");
            string name = Format(format != "" ? format : "{FirstName}.{LastName}{UserNameAddon}", tech).SanitizeForActiveDirectoryName();
            if (Option("ForceShortNames") == "1") name = ActiveDirectoryUtility.MakeSAMAccountName(name);
            return name;
        }

        static string Format(string format, RESTData.Tech tech) => format
            .Replace("{Name}", tech.Name).Replace("{FirstName}", tech.FirstName).Replace("{LastName}", tech.LastName)
            .Replace("{Email}", tech.Email).Replace("{UserNameAddon}", tech.UserNameAddon).Replace("{Company}", Option("Company"));

        /// <summary>
        /// Creates the account of tech (or, for User(true) and a null tech, the DorriRia account),
        /// puts it in the Administrators group, sets its enabled state, and gives it a password when
        /// it is new, when RotatePassword is set, and always for the DorriRia account.
        /// </summary>
        public void CreateOrUpdateUserAccount(RESTData.Tech tech)
        {
            string displayFormat = Option("DisplayName"), descriptionFormat = Option("AccountDescription");
            AD_UserName = dorriRia ? DorriRiaUserName : MakeUserName(tech);
            string displayName = dorriRia ? "DorriRia temporary admin" : Format(displayFormat != "" ? displayFormat : "{FirstName} {LastName}", tech);
            string description = dorriRia ? "Temporary administrator for approved elevation requests" : Format(descriptionFormat != "" ? descriptionFormat : "Managed admin account of {Name}", tech);

            using (var context = new PrincipalContext(contextType))
            {
                UserPrincipal user = UserPrincipal.FindByIdentity(context, AD_UserName);
                bool created = user == null;
                if (created) user = new UserPrincipal(context) { SamAccountName = AD_UserName };
                user.DisplayName = displayName;
                user.Description = description;
                user.PasswordNeverExpires = true;
                StateChanged = created || user.Enabled != Enabled;
                user.Enabled = Enabled;
                PasswordChanged = created || RotatePassword || dorriRia;
                if (PasswordChanged)
                {
                    AD_Password = NewPassword(PasswordCriteria, WordList);
                    user.SetPassword(AD_Password);
                }
                user.Save();

                using (var admins = GroupPrincipal.FindByIdentity(context, AdministratorsGroup))
                {
                    if (!admins.Members.Contains(user))
                    {
                        admins.Members.Add(user);
                        admins.Save();
                    }
                }
                user.Dispose();
            }
        }

        /// <summary>
        /// A password by the criteria: with Style "word", WordCount words of the word list (joined by
        /// dashes when IncludeDashes) plus a digit and a symbol as the criteria ask; else Length
        /// random characters of the classes the criteria include, at least one of each.
        /// </summary>
        public static string NewPassword(RESTData.PasswordCriteria pc, List<string> words)
        {
            const string lower = "abcdefghijkmnopqrstuvwxyz", upper = "ABCDEFGHJKLMNPQRSTUVWXYZ", digits = "23456789", symbols = "!#$%&*+-=?@^_~";
            const string similar = "lIO01";
            if (pc.Style == "word" && words.Count > 0)
            {
                var chosen = Enumerable.Range(0, Math.Max(2, pc.WordCount)).Select(_ => words[Next(words.Count)]).ToList();
                if (pc.IncludeUpperCase) chosen = chosen.Select(w => char.ToUpper(w[0]) + w.Substring(1)).ToList();
                string phrase = string.Join(pc.IncludeDashes ? "-" : "", chosen);
                if (pc.IncludeNumbers) phrase += digits[Next(digits.Length)];
                if (pc.IncludeSymbols) phrase += symbols[Next(symbols.Length)];
                return phrase;
            }
            var classes = new List<string>();
            if (pc.IncludeLowerCase) classes.Add(lower + (pc.IncludeSimilarCharacters ? "l" : ""));
            if (pc.IncludeUpperCase) classes.Add(upper + (pc.IncludeSimilarCharacters ? "IO" : ""));
            if (pc.IncludeNumbers) classes.Add(digits + (pc.IncludeSimilarCharacters ? "01" : ""));
            if (pc.IncludeSymbols) classes.Add(symbols);
            if (classes.Count == 0) classes.Add(lower + upper + digits + (pc.IncludeSimilarCharacters ? similar : ""));
            string all = string.Concat(classes);
            int length = Math.Max(pc.Length, classes.Count);
            var chars = classes.Select(c => c[Next(c.Length)]).ToList();
            while (chars.Count < length) chars.Add(all[Next(all.Length)]);
            return new string(chars.OrderBy(_ => Next(int.MaxValue)).ToArray());
        }

        static int Next(int max)
        {
            byte[] b = new byte[4];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return (int)(BitConverter.ToUInt32(b, 0) % (uint)max);
        }
    }
}
