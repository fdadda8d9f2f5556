// Stand-in for System.DirectoryServices.AccountManagement, which Mono does not have. Compiled into
// the connector only off Windows. The directory is this machine's user and group database
// (/etc/passwd and /etc/group); the context name, the domain, is not looked at.
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement {
    public enum ContextType {
        Machine,
        Domain,
        ApplicationDirectory
    }

    /// <summary>
    /// Holds no connection or handle here, so there is nothing to release.
    /// </summary>
    public class PrincipalContext : IDisposable {
        public PrincipalContext(ContextType contextType, string name) {
            ContextType = contextType;
            Name = name;
        }

        public ContextType ContextType { get; }
        public string Name { get; }

        /// <summary>
        /// Returns the fields of the line whose first field is name, or null.
        /// </summary>
        internal static string[] Find(string file, string name) {
            return File.ReadAllLines(file).Select(l => l.Split(':'))
                .FirstOrDefault(f => f.Length > 3 && string.Equals(f[0], name, StringComparison.OrdinalIgnoreCase));
        }

        public void Dispose() {
        }
    }

    public abstract class Principal : IDisposable {
        public void Dispose() {
        }
    }

    public class UserPrincipal : Principal {
        UserPrincipal(string name) {
            this.name = name;
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue) {
            var user = PrincipalContext.Find("/etc/passwd", identityValue);
            return user == null ? null : new UserPrincipal(user[0]);
        }

        public bool IsMemberOf(GroupPrincipal group) {
            return group.Members.Contains(name);
        }

        readonly string name;
    }

    public class GroupPrincipal : Principal {
        GroupPrincipal(string[] members) {
            Members = members;
        }

        internal string[] Members { get; }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue) {
            var group = PrincipalContext.Find("/etc/group", identityValue);
            return group == null ? null : new GroupPrincipal(group[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
