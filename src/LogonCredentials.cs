/// <summary>
/// User, server, domain and SecureString password for one logon; Domain starts empty rather than
/// null.
/// </summary>
public class LogonCredentials
{
    public string UserName { get; set; }

    public string ServerName { get; set; }

    public string Domain { get; set; } = string.Empty;

    public System.Security.SecureString Password { get; set; }
}
