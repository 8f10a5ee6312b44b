internal static class RpcClient
{
    private const int ResourceTypeAny = 0;
    private const int ConnectTemporary = 4;

    // Connects to \\server\IPC$ so that the WMI calls after it reach the server; empty names keep the current identity.
    public static int ConnectWithCredentials(string server, bool temporary, string userName, string password, string domain)
    {
        NativeMethods.NetResource resource = new NativeMethods.NetResource();
        resource.Type = ResourceTypeAny;
        resource.RemoteName = "\\\\" + server + "\\IPC$";
        if (!string.IsNullOrEmpty(domain) && !string.IsNullOrEmpty(userName))
        {
            userName = domain + "\\" + userName;
        }
        return NativeMethods.WNetAddConnection2(ref resource, string.IsNullOrEmpty(password) ? null : password, string.IsNullOrEmpty(userName) ? null : userName, temporary ? ConnectTemporary : 0);
    }
}
