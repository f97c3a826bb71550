// STAND-IN for System.DirectoryServices.AccountManagement, Windows' local (and domain) account store,
// which Mono does not have. Only the members the agent's User and SharedUser call. Users, their
// passwords, enabled state and group members are kept in a text file: the path in the environment
// variable TECHID_ACCOUNTS_FILE, else accounts.txt beside this assembly. A Domain context keeps its
// accounts in the same file as the machine's.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType { Machine = 0, Domain = 1 }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType) { }
        public void Dispose() { }
    }

    public abstract class Principal : IDisposable
    {
        internal string Kind;
        internal bool? enabled = true;
        internal string password = "";
        internal List<string> members = new List<string>();
        internal bool stored;

        public string SamAccountName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        public void Save() { AccountStore.Save(this); stored = true; }
        public void Dispose() { }
    }

    public class AuthenticablePrincipal : Principal
    {
        public bool? Enabled { get => enabled; set => enabled = value; }
        public bool PasswordNeverExpires { get; set; }
        public void SetPassword(string newPassword)
        {
            password = newPassword ?? throw new ArgumentNullException(nameof(newPassword));
            if (stored) AccountStore.Save(this);
        }
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        public UserPrincipal(PrincipalContext context) { Kind = "user"; }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) =>
            AccountStore.Find(identityValue, "user", () => new UserPrincipal(context)) as UserPrincipal;
    }

    public class GroupPrincipal : Principal
    {
        public GroupPrincipal(PrincipalContext context) { Kind = "group"; }

        public PrincipalCollection Members => new PrincipalCollection(this);

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) =>
            AccountStore.Find(identityValue, "group", () => new GroupPrincipal(context)) as GroupPrincipal;
    }

    /// <summary>A group's members, by account name; changes take effect when the group is saved.</summary>
    public class PrincipalCollection
    {
        readonly GroupPrincipal group;
        internal PrincipalCollection(GroupPrincipal group) { this.group = group; }

        public void Add(Principal principal) { if (!Contains(principal)) group.members.Add(principal.SamAccountName); }
        public bool Contains(Principal principal) => group.members.Any(m => Same(m, principal.SamAccountName));

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The file: one line per account, tab separated: kind, name, display name, description,
    /// enabled, password, members (comma separated). The Administrators group always exists.
    /// </summary>
    internal static class AccountStore
    {
        static string FilePath => Environment.GetEnvironmentVariable("TECHID_ACCOUNTS_FILE") is string p && p != ""
            ? p : Path.Combine(Path.GetDirectoryName(typeof(AccountStore).Assembly.Location), "accounts.txt");

        static List<string[]> Read()
        {
            var rows = File.Exists(FilePath)
                ? File.ReadAllLines(FilePath).Where(l => l.Trim() != "").Select(l => l.Split('\t')).ToList()
                : new List<string[]>();
            if (!rows.Any(r => r[0] == "group" && Same(r[1], "Administrators")))
                rows.Add(new[] { "group", "Administrators", "", "Administrators have complete access to the computer", "True", "", "" });
            return rows;
        }

        static void Write(List<string[]> rows) =>
            File.WriteAllLines(FilePath, rows.Select(r => string.Join("\t", r.Select(f => (f ?? "").Replace('\t', ' ').Replace('\n', ' ')))));

        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal static Principal Find(string name, string kind, Func<Principal> create)
        {
            lock (typeof(AccountStore))
            {
                var row = Read().FirstOrDefault(r => r[0] == kind && Same(r[1], name));
                if (row == null) return null;
                var p = create();
                p.SamAccountName = row[1];
                p.DisplayName = row[2];
                p.Description = row[3];
                p.enabled = bool.Parse(row[4]);
                p.password = row[5];
                p.members = row[6].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                p.stored = true;
                return p;
            }
        }

        internal static void Save(Principal p)
        {
            if (string.IsNullOrEmpty(p.SamAccountName)) throw new InvalidOperationException("SamAccountName is not set");
            lock (typeof(AccountStore))
            {
                var rows = Read();
                rows.RemoveAll(r => r[0] == p.Kind && Same(r[1], p.SamAccountName));
                rows.Add(new[] { p.Kind, p.SamAccountName, p.DisplayName, p.Description, (p.enabled ?? true).ToString(), p.password, string.Join(",", p.members) });
                Write(rows);
            }
        }
    }
}
