// Stand-in for System.Management: Mono's own throws NotImplementedException as soon as a scope's options are
// read, and lacks ConnectionOptions.SecurePassword, so that MainForm's query could not even be compiled.
// This one holds the members that RDSSessionManager calls. WMI itself is not run on this host: Connect and
// Get fail, as Mono's do, and the query goes on through WinRM. Mono finds it through MONO_PATH.
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Management
{
    public enum AuthenticationLevel
    {
        Unchanged = -1,
        Default = 0,
        None = 1,
        Connect = 2,
        Call = 3,
        Packet = 4,
        PacketIntegrity = 5,
        PacketPrivacy = 6
    }

    public abstract class ManagementOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ConnectionOptions : ManagementOptions
    {
        public AuthenticationLevel Authentication { get; set; }

        public string Username { get; set; }

        public string Password { private get; set; }

        public System.Security.SecureString SecurePassword { private get; set; }
    }

    public class ManagementPath
    {
        public string Path { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
            this.Path = new ManagementPath { Path = path };
            this.Options = new ConnectionOptions();
        }

        public ManagementPath Path { get; private set; }

        public ConnectionOptions Options { get; private set; }

        public void Connect()
        {
            throw new NotImplementedException("WMI is not available on this host.");
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
        }
    }

    public class ManagementBaseObject
    {
        public object this[string propertyName]
        {
            get
            {
                throw new NotImplementedException("WMI is not available on this host.");
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
    }

    public class ManagementObjectCollection : System.Collections.IEnumerable
    {
        public int Count
        {
            get
            {
                throw new NotImplementedException("WMI is not available on this host.");
            }
        }

        public System.Collections.IEnumerator GetEnumerator()
        {
            throw new NotImplementedException("WMI is not available on this host.");
        }
    }

    public class ManagementObjectSearcher
    {
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
        }

        public ManagementObjectCollection Get()
        {
            throw new NotImplementedException("WMI is not available on this host.");
        }
    }
}
