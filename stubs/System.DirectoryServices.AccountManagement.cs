// Stand-in for System.DirectoryServices.AccountManagement (Active Directory), which Mono lacks: the members
// that RDSSessionManager calls, answered from the directory users of the stand-in data file that RDS_DATA
// names (see stubs/localhost.tsv). Mono finds it through MONO_PATH.
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine = 0,
        Domain = 1,
        ApplicationDirectory = 2
    }

    public enum IdentityType
    {
        SamAccountName = 0,
        Name = 1,
        UserPrincipalName = 2,
        DistinguishedName = 3,
        Sid = 4,
        Guid = 5
    }

    public class PrincipalContext : IDisposable
    {
        internal string[][] Records;

        public PrincipalContext(ContextType contextType)
        {
            // Unlike the real class, which binds to a directory store, this reads the file that
            // RDS_DATA names.
            this.Records = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.IO.File.ReadAllLines(Environment.GetEnvironmentVariable("RDS_DATA")), line => line.Split('\t')));
            if (contextType == ContextType.Domain && !System.Linq.Enumerable.Any(this.Records, record => record[0] == "domain" && record[1] != "-"))
            {
                throw new InvalidOperationException("The server could not be contacted.");
            }
        }

        public void Dispose()
        {
        }
    }

    public class Principal : IDisposable
    {
        public string DisplayName { get; internal set; }

        public string Description { get; internal set; }

        public void Dispose()
        {
        }
    }

    public class AuthenticablePrincipal : Principal
    {
    }

    public class UserPrincipal : AuthenticablePrincipal
    {
        /// <summary>
        /// Unlike the library, identityType is ignored here, and any value is matched
        /// case-insensitively against a user record's name.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            foreach (string[] record in context.Records)
            {
                if (record[0] == "user" && string.Equals(record[1], identityValue, StringComparison.OrdinalIgnoreCase))
                {
                    return new UserPrincipal { DisplayName = record[2], Description = record[3] };
                }
            }
            return null;
        }
    }
}
