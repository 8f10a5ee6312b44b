/*
 * Queries one remote server for its Remote Desktop sessions and lists them, then lets the user log
 * off, disconnect, shadow, open a dashboard for, or send a message to the selected sessions.
 * QueryButton_Click drives each query. It picks a stored credential matching the server's domain
 * or name and impersonates it. It then probes the server over WS-Management and WMI, and either
 * hands the probe results to parallel scan workers or calls QuerySessions. QuerySessions walks the
 * WTS session list and posts one row per user session back to the UI thread. The static
 * credentials list is shared by every handler: credentials entered at the Windows prompt are added
 * to it, the logoff, disconnect and shadow handlers reuse them, and a failed query removes the
 * entry for that server. Server history and the default server are stored in application settings,
 * loaded at startup and saved on closing or by the default-server button.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Security;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.DirectoryServices.AccountManagement;
using System.Linq;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Comparer assigned as the list's ListViewItemSorter; SessionList_ColumnClick changes its
    /// SortColumn and Order and then re-sorts.
    /// </summary>
    private ColumnSorter columnSorter;
    /// <summary>
    /// Time of the previous key press in the list; SessionList_KeyPress uses it to decide whether
    /// typed characters extend the current search or start a new one.
    /// </summary>
    private DateTime lastKeyTime;
    /// <summary>
    /// Characters typed into the list so far; cleared when more than 1.5 seconds pass between keys.
    /// </summary>
    private string searchText;
    /// <summary>
    /// Set in MainForm_Load when this machine is joined to a domain; only then does QuerySessions
    /// try to look up display names and descriptions in the directory.
    /// </summary>
    private bool isDomainMember;

    /// <summary>
    /// Holds the tooltip and error provider so that Dispose releases them with the form.
    /// </summary>
    private IContainer components;
    private Button queryButton;
    private ListView sessionList;
    private ColumnHeader sessionNameColumn;
    private ColumnHeader userNameColumn;
    /// <summary>
    /// Invisible button whose click is forwarded to the hidden credentials menu item.
    /// </summary>
    private Button hiddenButton;
    private StatusStrip statusStrip;
    private ToolStripProgressBar progressBar;
    private ToolStripStatusLabel statusLabel;
    private ToolStripStatusLabel summaryLabel;
    private Button shutdownButton;
    private Button disconnectButton;
    private ColumnHeader lastInputColumn;
    private ColumnHeader serverColumn;
    private ColumnHeader logonDateColumn;
    private Button dashboardButton;
    private ColumnHeader sessionIdColumn;
    private MenuStrip menuStrip;
    private Button sendMessageButton;
    private Button shadowButton;
    private ColumnHeader currentIdleColumn;
    private ToolTip toolTip;
    /// <summary>
    /// Hidden menu item; its drop-down text box is set to the server name on load, and the second
    /// credential prompt quotes that text in its message.
    /// </summary>
    private ToolStripMenuItem credentialsMenuItem;
    private ToolStripTextBox credentialsTextBox;
    private ErrorProvider errorProvider;
    private ComboBox serverComboBox;
    private Button removeServerButton;
    private ColumnHeader creationTimeColumn;
    private ColumnHeader lastTerminationColumn;
    private ColumnHeader lastInitializingColumn;
    private GroupBox sessionsGroupBox;
    private GroupBox serverGroupBox;
    private Button defaultServerButton;

    /// <summary>
    /// Server the current query targets. Each query sets it from the combo box text, and loading
    /// sets it from the saved default; every MatchesCurrentServer predicate compares against it.
    /// </summary>
    internal string currentServer = "";
    /// <summary>
    /// Builds the controls, attaches the sorter, and starts with every session action disabled
    /// until a row is selected.
    /// </summary>
    public MainForm()
    {
        InitializeComponent();
        // Once it is the list's sorter, this comparer decides the row order, and listView.Sort
        // reapplies it after a column click changes the column or direction.
        this.columnSorter = new ColumnSorter();
        this.sessionList.ListViewItemSorter = this.columnSorter;

        // These buttons act on selected rows, so they stay off until
        // SessionList_SelectedIndexChanged sees a selection.
        this.shutdownButton.Enabled = false;
        this.dashboardButton.Enabled = false;
        this.disconnectButton.Enabled = false;
        this.shadowButton.Enabled = false;
        this.sendMessageButton.Enabled = false;

        System.Reflection.Assembly myAssembly = System.Reflection.Assembly.GetExecutingAssembly();
        // The resource name must match the embedded icon's full manifest name; a mismatch gives a
        // null stream, and the Icon constructor then fails while the form is built.
        System.IO.Stream myStream = myAssembly.GetManifestResourceStream("RDSSessionManager.support.secure.ico");
        Icon appIcon = new Icon(myStream);
        this.Icon = appIcon;
        ControlExtensions.SetDoubleBuffered(this.sessionList, true);
    }

    /// <summary>
    /// Built from the process's current working directory when the type is first used, so the log
    /// is written wherever the program was started from, not beside the executable.
    /// </summary>
    internal static string logFilePath = System.Environment.CurrentDirectory + "\\SessionManager.log";
    /// <summary>
    /// Rows collected for SendMessageForm; cleared and refilled on each Send Message click.
    /// </summary>
    internal static List<ListViewItem> reportItems = new List<ListViewItem>();
    /// <summary>
    /// In-memory credential cache for the whole process. Entries are found either by Domain through
    /// DomainFilter or by ServerName through the MatchesCurrentServer predicates; entries are added
    /// after a successful prompt and removed when a query for their server fails.
    /// </summary>
    internal static System.Collections.Generic.List<LogonCredentials> credentials = new System.Collections.Generic.List<LogonCredentials>();
    /// <summary>
    /// Runs a full query of currentServer. In order: pick and impersonate a stored credential,
    /// identify the server over WS-Management (prompting for credentials on an access error), try
    /// the WS-Management probes, then fall back to a WMI connect and probes, and finally fill the
    /// list through parallel workers or QuerySessions. Every path reaches the outer finally, which
    /// reverts impersonation.
    /// </summary>
    private void QueryButton_Click(object sender, EventArgs e)
    {
        // wsSession is always assigned before TryIdentify: either from an impersonated credential
        // or, failing that, with empty credentials.
        WsManSession wsSession = null;
        // True once ImpersonateUser has succeeded in this call; it decides whether the anonymous
        // WsManSession is created and whether the WMI path reverts afterwards.
        bool impersonated = false;
        // Set when the drive C: probe returns data; it switches the fill step from QuerySessions
        // to the parallel workers.
        bool diskQueryDone = false;
        // Holds the WMI result set; it is kept so the process scan can reuse the disk probe's
        // results instead of querying for explorer.exe.
        ManagementObjectCollection results = null;
        // Start of the query, used for the elapsed seconds shown in the summary label.
        DateTime startTime = DateTime.Now;
        try
        {
            try
            {
                // Read once at the start; every later step and every credential match uses this
                // value, even if the combo box changes while the query runs.
                this.currentServer = this.serverComboBox.Text;
                // The query button is disabled here and re-enabled only at the two completion
                // points, so a second click cannot start a nested query.
                this.sessionList.Items.Clear();
                this.queryButton.Enabled = false;
                this.shutdownButton.Enabled = false;
                this.dashboardButton.Enabled = false;
                this.disconnectButton.Enabled = false;
                this.shadowButton.Enabled = false;
                this.sendMessageButton.Enabled = false;
                // Targets \\server\ROOT\CIMV2; nothing is contacted until scope.Connect or the
                // first searcher.Get.
                ManagementScope scope = new ManagementScope(("\\\\" + this.currentServer) + "\\ROOT\\CIMV2");
                // Ten-second timeout for WMI operations on this scope.
                TimeSpan timeout = new System.TimeSpan(0, 0, 0, 10);
                scope.Options.Timeout = timeout;
                // Packet privacy makes WMI sign and encrypt each packet, which is needed because a
                // password may be set on the scope below.
                scope.Options.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;
                // Stored credentials are tried only if the cache holds any; otherwise the query
                // starts with the current identity.
                if (MainForm.credentials.Count > 0)
                {
                    // For a bare host name the filter compares credential domains with the host
                    // name itself.
                    DomainFilter hostFilter = new DomainFilter();
                    hostFilter.Domain = this.currentServer;
                    // For a dotted name the first label after the host is taken as the domain:
                    // "srv01.corp.example.com" gives "corp.example.com" after the first dot, and
                    // Split('.')[0] gives "corp".
                    if (this.currentServer.Contains("."))
                    {
                        hostFilter.Domain = this.currentServer.Substring(this.currentServer.IndexOf(".") + 1);
                        hostFilter.Domain = hostFilter.Domain.Split('.')[0];
                    }
                    // A credential whose Domain matches wins; a credential whose ServerName
                    // matches is tried only when no domain match exists.
                    if (MainForm.credentials.Where(hostFilter.MatchesDomain).Count() > 0)
                    {
                        // MatchesDomainFirst uses the same test as MatchesDomain, so First returns
                        // the entry the count just found and cannot throw here.
                        LogonCredentials credential = MainForm.credentials.Where(hostFilter.MatchesDomainFirst).First();
                        if (credential != null)
                        {
                            // The scope gets the stored user and secure password even if
                            // impersonation below fails, so the later WMI connect still
                            // authenticates with them.
                            scope.Options.Username = credential.UserName;
                            scope.Options.SecurePassword = credential.Password;
                            string userName = credential.UserName;
                            // Strips a "DOMAIN\" prefix for the logon call: "CORP\alice" becomes
                            // "alice"; a name without a backslash is passed unchanged.
                            if (credential.UserName.Contains("\\"))
                            {
                                userName = credential.UserName.Substring(credential.UserName.IndexOf("\\") + 1);
                            }
                            // This branch passes the domain taken from the host name, not the
                            // credential's own Domain; the ServerName branch below passes
                            // credential.Domain.
                            if (Impersonation.ImpersonateUser(userName, hostFilter.Domain, Impersonation.SecureStringToString(credential.Password), (credential.UserName)))
                            {
                                impersonated = true;
                                // The WS-Management session gets the full stored user name and
                                // plain password only when impersonation succeeded.
                                wsSession = new WsManSession(this.currentServer, credential.UserName, (Impersonation.SecureStringToString(credential.Password)));
                            }
                        }
                    }
                    else if (MainForm.credentials.Where(s => MatchesCurrentServer(s)).Count() > 0)
                    {
                        // Same predicate as the count above, so First finds the entry the count
                        // saw.
                        LogonCredentials credential = MainForm.credentials.Where(s => MatchesCurrentServerFirst(s)).First();
                        if (credential != null)
                        {
                            scope.Options.Username = credential.UserName;
                            scope.Options.SecurePassword = credential.Password;
                            string userName = credential.UserName;
                            if (credential.UserName.Contains("\\"))
                            {
                                userName = credential.UserName.Substring(credential.UserName.IndexOf("\\") + 1);
                            }
                            if (Impersonation.ImpersonateUser(userName, credential.Domain, Impersonation.SecureStringToString(credential.Password), (credential.UserName)))
                            {
                                impersonated = true;
                                wsSession = new WsManSession(this.currentServer, credential.UserName, (Impersonation.SecureStringToString(credential.Password)));
                            }
                        }
                    }
                }
                // Marks impersonation started from here on that the success paths must undo before
                // they update the UI; the outer finally reverts in every case anyway.
                bool revertNeeded = false;
                if (!impersonated)
                {
                    // Without an impersonated credential the session is built with empty user name
                    // and password strings.
                    wsSession = new WsManSession(this.currentServer, string.Empty, string.Empty);
                }
                Exception identifyError = null;
                // On failure, identifyError receives the exception, and its type decides whether
                // the user is prompted.
                bool identified = wsSession.TryIdentify(out identifyError, true);
                // Only an exact UnauthorizedAccessException type opens the credential prompt; any
                // other identify failure skips the WS-Management path and goes on to the WMI
                // connect.
                if (!identified && (identifyError.GetType() == typeof(System.UnauthorizedAccessException)))
                {
                    bool save = false;
                    int authError = 0;
                    uint authPackage = 0;
                    IntPtr outBuffer;
                    uint outSize;
                    // Caption, message and parent window for the Windows credential dialog, which
                    // is shown modally over this form.
                    NativeMethods.CredUiInfo credentialInfo = new NativeMethods.CredUiInfo();
                    credentialInfo.CaptionText = (string.Format("Authentication Remote Desktop Services of {0}", ((System.Environment.UserName + "/") + System.Environment.UserDomainName)));
                    credentialInfo.MessageText = (string.Format("RDP Session Manager PowerShell script requests to authenticate for {0}", this.currentServer));
                    credentialInfo.ParentWindow = this.Handle;
                    // The structure's size must be set before the call, because the API reads it
                    // to tell which layout it was given.
                    credentialInfo.Size = System.Runtime.InteropServices.Marshal.SizeOf(credentialInfo);
                    NativeMethods.CredUIPromptForWindowsCredentials(ref credentialInfo, authError, ref authPackage, System.IntPtr.Zero, 0, out outBuffer, out outSize, ref save, 1);
                    // Each output buffer holds 100 characters; the length arguments go in as 100
                    // and come back as the lengths the API needed.
                    System.Text.StringBuilder userBuffer = new System.Text.StringBuilder(100);
                    int userLength = 100;
                    int domainLength = 100;
                    int passwordLength = 100;
                    System.Text.StringBuilder domainBuffer = new System.Text.StringBuilder(100);
                    System.Text.StringBuilder passwordBuffer = new System.Text.StringBuilder(100);
                    // Splits the packed blob from the prompt into user, domain and password text;
                    // it fails if the dialog was cancelled or a value does not fit its buffer.
                    bool unpacked = NativeMethods.CredUnPackAuthenticationBuffer(0, outBuffer, outSize, userBuffer, ref userLength, domainBuffer, ref domainLength, passwordBuffer, ref passwordLength);
                    // Read right after the unpack so that no later native call replaces the error
                    // code.
                    int errorCode = (int)NativeMethods.GetLastError();
                    string errorMessage = new System.ComponentModel.Win32Exception(errorCode).Message;
                    if (unpacked)
                    {
                        // The packed buffer the prompt allocated is released once its contents
                        // have been copied out.
                        NativeMethods.CoTaskMemFree(outBuffer);
                        LogonCredentials newCredential = new LogonCredentials();
                        // Copies the typed password character by character into a SecureString,
                        // the form every cached credential stores.
                        System.Security.SecureString securePassword = new System.Security.SecureString();
                        string password = passwordBuffer.ToString();
                        for (int index = 0; index < password.Length; index++)
                        {
                            securePassword.AppendChar(password[index]);
                        }
                        newCredential.UserName = userBuffer.ToString();
                        newCredential.ServerName = this.currentServer;
                        newCredential.Password = securePassword;
                        // Splits "CORP\alice" into userName "alice" and domainName "CORP":
                        // removing "alice" leaves "CORP\", and removing the backslash leaves
                        // "CORP"; without a backslash the domain stays empty.
                        string domainName = string.Empty;
                        string userName = newCredential.UserName;
                        if (newCredential.UserName.Contains("\\"))
                        {
                            userName = newCredential.UserName.Substring(newCredential.UserName.IndexOf("\\") + 1);
                            domainName = newCredential.UserName.Replace(userName, string.Empty).Replace("\\", string.Empty);
                            newCredential.Domain = domainName;
                        }
                        // Only a successful logon marks impersonation, rebuilds the WS-Management
                        // session with the new credentials and identifies the server again.
                        if (Impersonation.ImpersonateUser(userName, domainName, Impersonation.SecureStringToString(newCredential.Password), (newCredential.UserName)))
                        {
                            impersonated = true;
                            revertNeeded = true;
                            wsSession = new WsManSession(this.currentServer, newCredential.UserName, (Impersonation.SecureStringToString(newCredential.Password)));
                            identified = wsSession.TryIdentify(out identifyError, true);
                            // The credential is cached only after it logged on, so the next query
                            // of this server finds it through the ServerName match.
                            if (!MainForm.credentials.Contains(newCredential))
                            {
                                MainForm.credentials.Add(newCredential);
                            }
                        }
                    }
                }
                // The WS-Management probes run only when the server was identified; otherwise
                // control goes straight to the WMI connect.
                if (identified)
                {
                    try
                    {
                        List<string> names = null;
                        string wmiNamespace = "root\\CIMV2";
                        string query = "SELECT Name FROM Win32_OperatingSystem";
                        // Asks for the operating system name; names receives whatever came back.
                        wsSession.EnumerateItems(99, out names, query, wmiNamespace, (this.currentServer));
                        // Only an empty OS answer enters this branch; a server that returns its OS
                        // name falls through to the WMI path below.
                        if (names.Count == 0)
                        {
                            if (!impersonated)
                            {
                                string server = this.currentServer;
                                if (server.Contains("."))
                                {
                                    DomainFilter computerFilter = new DomainFilter();
                                    computerFilter.Domain = server.Substring(server.IndexOf(".") + 1);
                                    computerFilter.Domain = computerFilter.Domain.Split('.')[0];
                                    if (MainForm.credentials.Where(computerFilter.MatchesDomain).Count() > 0)
                                    {
                                        LogonCredentials credential = MainForm.credentials.Where(computerFilter.MatchesDomainFirst).First();
                                        if (credential != null)
                                        {
                                            revertNeeded = true;
                                            string domain = computerFilter.Domain;
                                            string userName = string.Empty;
                                            if (credential.UserName.Contains("\\"))
                                            {
                                                userName = credential.UserName.Substring(credential.UserName.IndexOf("\\") + 1);
                                                // The result is not checked here; the disk probe
                                                // below runs whether or not this logon succeeded.
                                                Impersonation.ImpersonateUser(userName, domain, Impersonation.SecureStringToString(credential.Password), (credential.UserName));
                                            }
                                        }
                                    }
                                }
                            }
                            // Second probe: asks for drive C:, and any answer counts as a
                            // reachable server.
                            if (names.Count == 0)
                            {
                                names = null;
                                wmiNamespace = "root\\CIMV2";
                                query = "SELECT Name FROM Win32_LogicalDisk WHERE DeviceID='C:'";
                                // A failed disk probe is swallowed and leaves diskQueryDone false,
                                // which sends control to QuerySessions.
                                try
                                {
                                    wsSession.EnumerateItems(99, out names, query, wmiNamespace, (this.currentServer));
                                    if (names.Count > 0)
                                    {
                                        diskQueryDone = true;
                                    }
                                }
                                catch (System.Exception)
                                {
                                }
                            }
                            if (diskQueryDone)
                            {
                                // Shared state for the parallel workers: one result list, one
                                // error queue and the owning form.
                                ScanState scanState = new ScanState();
                                scanState.Owner = this;
                                scanState.Results = new System.Collections.Generic.List<string>();
                                this.progressBar.Value = 0;
                                // One progress step per returned name.
                                this.progressBar.Maximum = names.Count();
                                this.progressBar.Step = 1;
                                scanState.Errors = new System.Collections.Concurrent.ConcurrentQueue<System.Exception>();
                                ParallelOptions parallelOptions = new System.Threading.Tasks.ParallelOptions();
                                parallelOptions.MaxDegreeOfParallelism = 4;
                                // Parallel.ForEach returns only after every name is processed,
                                // using at most four concurrent workers, so the UI waits here.
                                System.Threading.Tasks.Parallel.ForEach(names, parallelOptions, new System.Action<string>(scanState.ScanServer));
                            }
                            if (!diskQueryDone)
                            {
                                // Without disk-probe results, the sessions are read directly
                                // through the WTS API.
                                this.QuerySessions(this.currentServer, true);
                            }
                            // Impersonation started in this branch is undone before the list is
                            // sorted and counted.
                            if (revertNeeded)
                            {
                                Impersonation.RevertToSelf();
                            }
                            this.progressBar.Value = this.progressBar.Maximum;
                            // Two clicks on column 0: if column 0 is already the sort column the
                            // order flips twice and ends where it was; otherwise the first click
                            // selects column 0 ascending and the second flips it to descending.
                            System.Windows.Forms.ColumnClickEventArgs sortArgs = new System.Windows.Forms.ColumnClickEventArgs(0);
                            this.SessionList_ColumnClick(this.sessionList, sortArgs);
                            this.SessionList_ColumnClick(this.sessionList, sortArgs);
                            // Runs queued messages so that rows posted by QuerySessions through
                            // BeginInvoke are in the list before it is counted.
                            System.Windows.Forms.Application.DoEvents();
                            // The seconds value is the time since startTime; for a query begun 3.2
                            // seconds ago the label shows 3.2.
                            this.summaryLabel.Text = string.Format("[  TOTAL FOUNDED ENTRIES  :  {0} ]          [   SINCE  {1} seconds]           [   PATH    :      {2}    ]          [  LAST UPDATE : {3}  ]", this.sessionList.Items.Count, System.DateTime.Now.Subtract(startTime).TotalSeconds, string.Empty, System.DateTime.Now);
                            if (sessionList.Items.Count == 0)
                            {
                                System.Windows.Forms.MessageBox.Show(string.Format("No sessions found for server {0}", this.currentServer), "No sessions found", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                            }
                            this.queryButton.Enabled = true;
                            // Returning here skips the WMI path and the shared tail below; the
                            // outer finally still reverts impersonation.
                            return;
                        }
                    }
                    catch (System.Exception)
                    {
                    }

                }
                // Called with the server name, true and three empty strings before the WMI
                // connect.
                RpcClient.ConnectWithCredentials(this.currentServer, true, string.Empty, string.Empty, string.Empty);
                try
                {
                    // Connect failures are sorted by their message text below.
                    scope.Connect();
                }
                catch (System.Exception connectError)
                {
                    // Only this exact English message opens the second credential prompt; any
                    // other connect failure is rethrown with the server name added.
                    if (connectError.Message.Contains("The user name or password is incorrect"))
                    {
                        bool save = false;
                        int authError = 0;
                        uint authPackage = 0;
                        IntPtr outBuffer;
                        uint outSize;
                        NativeMethods.CredUiInfo credentialInfo = new NativeMethods.CredUiInfo();
                        credentialInfo.CaptionText = ((string.Format("Authentication Remote Desktop Services of {0}", ((System.Environment.UserName + "/") + System.Environment.UserDomainName))));
                        // The prompt text quotes the credentials text box, which MainForm_Load set
                        // to the server name.
                        credentialInfo.MessageText = (string.Format("RDP Session Manager PowerShell script requests to authenticate for {0}", this.credentialsTextBox.Text));
                        credentialInfo.ParentWindow = this.Handle;
                        credentialInfo.Size = System.Runtime.InteropServices.Marshal.SizeOf(credentialInfo);
                        NativeMethods.CredUIPromptForWindowsCredentials(ref credentialInfo, authError, ref authPackage, System.IntPtr.Zero, 0, out outBuffer, out outSize, ref save, 1);
                        System.Text.StringBuilder userBuffer = new System.Text.StringBuilder(100);
                        int userLength = 100;
                        int domainLength = 100;
                        int passwordLength = 100;
                        System.Text.StringBuilder domainBuffer = new System.Text.StringBuilder(100);
                        System.Text.StringBuilder passwordBuffer = new System.Text.StringBuilder(100);
                        bool unpacked = NativeMethods.CredUnPackAuthenticationBuffer(0, outBuffer, outSize, userBuffer, ref userLength, domainBuffer, ref domainLength, passwordBuffer, ref passwordLength);
                        int errorCode = (int)NativeMethods.GetLastError();
                        string errorMessage = new System.ComponentModel.Win32Exception(errorCode).Message;
                        if (unpacked)
                        {
                            NativeMethods.CoTaskMemFree(outBuffer);
                            // The unpacked credentials go onto the scope as plain text and the
                            // connect is retried; if that retry throws, the outer catch reports
                            // the error and no credential is cached.
                            scope.Options.Username = userBuffer.ToString();
                            scope.Options.Password = passwordBuffer.ToString();
                            scope.Connect();
                            LogonCredentials newCredential = new LogonCredentials();
                            System.Security.SecureString securePassword = new System.Security.SecureString();
                            string password = passwordBuffer.ToString();
                            for (int index = 0; index < password.Length; index++)
                            {
                                securePassword.AppendChar(password[index]);
                            }
                            newCredential.UserName = userBuffer.ToString();
                            newCredential.ServerName = this.currentServer;
                            newCredential.Password = securePassword;
                            string domainName = string.Empty;
                            string userName = newCredential.UserName;
                            if (newCredential.UserName.Contains("\\"))
                            {
                                userName = newCredential.UserName.Substring(newCredential.UserName.IndexOf("\\") + 1);
                                domainName = newCredential.UserName.Replace(userName, string.Empty).Replace("\\", string.Empty);
                            }
                            // Impersonation failure leaves impersonated false but the credential
                            // is still cached below.
                            if (Impersonation.ImpersonateUser(userName, domainName, Impersonation.SecureStringToString(newCredential.Password), (newCredential.UserName)))
                            {
                                impersonated = true;
                            }
                            if (domainBuffer.Length == 0)
                            {
                                if (newCredential.UserName.Contains("\\"))
                                {
                                    string domainPrefix = newCredential.UserName.Substring(0, newCredential.UserName.IndexOf("\\"));
                                    newCredential.Domain = domainPrefix;
                                }

                            }
                            else
                            {
                                newCredential.Domain = domainBuffer.ToString();
                            }
                            if (!MainForm.credentials.Contains(newCredential))
                            {
                                MainForm.credentials.Add(newCredential);
                            }
                        }
                        else
                        {
                            // A failed unpack rethrows the original connect exception to the outer
                            // catch.
                            throw;
                        }
                    }
                    else
                    {
                        // Wraps the failure so the error box names the server.
                        throw new System.Exception(string.Format("Remote connecting to {0} {1}", this.currentServer, connectError.Message));
                    }
                }
                ObjectQuery objectQuery = null;
                ManagementObjectSearcher searcher = null;
                string queryText = "SELECT Name FROM Win32_OperatingSystem";
                objectQuery = new System.Management.ObjectQuery(queryText);
                searcher = new ManagementObjectSearcher(scope, objectQuery);
                // Counts operating system objects as a reachability test; this is the first WMI
                // query that needs a connected scope.
                int osCount = searcher.Get().Count;
                // No OS object: the drive C: probe is tried on the same namespace with the same
                // timeout and privacy level.
                if (osCount == 0)
                {
                    try
                    {
                        scope.Path.Path = "\\\\" + currentServer + "\\root\\CIMV2";
                        timeout = new System.TimeSpan(0, 0, 0, 10);
                        scope.Options.Timeout = timeout;
                        scope.Options.Authentication = System.Management.AuthenticationLevel.PacketPrivacy;
                        queryText = "SELECT Name FROM Win32_LogicalDisk WHERE DeviceID='C:'";
                        objectQuery = new System.Management.ObjectQuery(queryText);
                        searcher = new ManagementObjectSearcher(scope, objectQuery);
                        results = searcher.Get();
                        // ToList forces the query to run inside this try, so a failure lands in
                        // the catch rather than later when results is read.
                        results.Cast<System.Management.ManagementObject>().ToList();
                        diskQueryDone = true;
                    }
                    catch (System.Exception)
                    {
                        osCount = 0;
                    }
                }
                // Either probe succeeding sends the fill step to the parallel workers; otherwise
                // QuerySessions runs.
                if (osCount > 0 || diskQueryDone)
                {
                    WmiQueryState queryState = new WmiQueryState();
                    queryState.Owner = this;
                    if (!diskQueryDone)
                    {
                        // Each running explorer.exe process found becomes one work item.
                        queryText = "Select Name from Win32_Process WHERE Name = 'explorer.exe'";
                        objectQuery = new System.Management.ObjectQuery(queryText);
                        searcher = new ManagementObjectSearcher(scope, objectQuery);
                        results = searcher.Get();
                    }
                    // After a successful disk probe, results still holds the drive C: objects, so
                    // those become the work items instead of processes.
                    List<ManagementObject> processes = results.Cast<System.Management.ManagementObject>().ToList();
                    queryState.Names = new System.Collections.Generic.List<string>();
                    this.progressBar.Value = 0;
                    this.progressBar.Maximum = processes.Count();
                    this.progressBar.Step = 1;
                    queryState.Errors = new System.Collections.Concurrent.ConcurrentQueue<System.Exception>();
                    ParallelOptions processOptions = new System.Threading.Tasks.ParallelOptions();
                    processOptions.MaxDegreeOfParallelism = 4;
                    // Blocks until all items are processed, with at most four running at once.
                    System.Threading.Tasks.Parallel.ForEach(processes, processOptions, new System.Action<ManagementObject>(queryState.ScanProcess));
                    if (impersonated)
                    {
                        Impersonation.RevertToSelf();
                    }
                }
                else
                {
                    // In this branch only impersonation started here is reverted, so the flag is
                    // reset first.
                    revertNeeded = false;
                    if (!impersonated)
                    {
                        string server = this.currentServer;
                        DomainFilter serverFilter = new DomainFilter();
                        serverFilter.Domain = server;
                        if (server.Contains("."))
                        {
                            serverFilter.Domain = server.Substring(server.IndexOf(".") + 1);
                            serverFilter.Domain = serverFilter.Domain.Split('.')[0];
                        }
                        if (MainForm.credentials.Where(serverFilter.MatchesDomain).Count() > 0)
                        {
                            LogonCredentials credential = MainForm.credentials.Where(serverFilter.MatchesDomainFirst).First();
                            if (credential != null)
                            {
                                revertNeeded = true;
                                string domain = serverFilter.Domain;
                                string userName = string.Empty;
                                if (credential.UserName.Contains("\\"))
                                {
                                    userName = credential.UserName.Substring(credential.UserName.IndexOf("\\") + 1);
                                    Impersonation.ImpersonateUser(userName, domain, Impersonation.SecureStringToString(credential.Password), (credential.UserName));
                                }
                            }
                        }
                    }
                    // Reads the sessions directly through the WTS API, under any impersonation
                    // just started.
                    this.QuerySessions(this.currentServer, true);
                    if (revertNeeded)
                    {
                        Impersonation.RevertToSelf();
                    }
                    this.progressBar.Value = this.progressBar.Maximum;
                }
            }
            catch (System.Exception error)
            {
                // A failed query removes the first cached credential for this exact server name,
                // so the next query prompts again; domain-matched credentials stored under another
                // server name stay.
                if (credentials.Count > 0)
                {
                    if (MainForm.credentials.Where(s => MatchesCurrentServerOnError(s)).Count() > 0)
                    {
                        // Same predicate as the count, so First finds the entry the count saw.
                        LogonCredentials failedCredential = MainForm.credentials.Where(s => MatchesCurrentServerExact(s)).First();
                        if (failedCredential != null)
                        {
                            credentials.Remove(failedCredential);
                        }
                    }
                }
                System.Windows.Forms.MessageBox.Show(string.Format("Queried server does not exsits or not accessible {0} \n {1}", this.currentServer, error.Message), "Query Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            // Shared tail after the WMI path or an error; it sorts, counts and reports the same
            // way as the WS-Management success path.
            System.Windows.Forms.ColumnClickEventArgs columnArgs = new System.Windows.Forms.ColumnClickEventArgs(0);
            this.SessionList_ColumnClick(this.sessionList, columnArgs);
            this.SessionList_ColumnClick(this.sessionList, columnArgs);
            System.Windows.Forms.Application.DoEvents();
            this.summaryLabel.Text = string.Format("[  TOTAL FOUNDED ENTRIES  :  {0} ]          [   SINCE  {1} seconds]           [   PATH    :      {2}    ]          [  LAST UPDATE : {3}  ]", this.sessionList.Items.Count, System.DateTime.Now.Subtract(startTime).TotalSeconds, string.Empty, System.DateTime.Now);
            if (sessionList.Items.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(string.Format("No sessions found for server {0}", this.currentServer), "No sessions found", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
            // Re-enables querying once every path except the early return above has finished.
            this.queryButton.Enabled = true;
        }
        finally
        {
            // Reverts impersonation in every case, including when none was started.
            Impersonation.RevertToSelf();
        }
    }

    /// <summary>
    /// Reports whether this local machine is joined to a domain; any other join state gives false,
    /// and a failed API call throws.
    /// </summary>
    public static bool IsMemberServer()
    {
        NativeMethods.JoinStatus status = NativeMethods.JoinStatus.NetSetupUnknownStatus;
        IntPtr buffer = IntPtr.Zero;
        // A null server name asks about the local computer.
        int result = NativeMethods.NetGetJoinInformation(null, out buffer, out status);
        // The name buffer is freed before the result is checked, so it is released on failure too.
        if (buffer != IntPtr.Zero)
        {
            NativeMethods.NetApiBufferFree(buffer);
        }
        if (result == 0)
        {
            if (status == NativeMethods.JoinStatus.NetSetupDomainName)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            throw new Exception("NetGetJoinInformation failure.");
        }
    }

    /// <summary>
    /// Enumerates the sessions on server through the WTS API and builds one list row for each
    /// session that has a user name. Each row carries 11 sub-items in a fixed order that the action
    /// handlers depend on. Rows are posted to the UI thread, and every native buffer is freed per
    /// session.
    /// </summary>
    private void QuerySessions(string server, bool isRemote)
    {
        int count = 0;
        IntPtr sessionInfo = IntPtr.Zero;
        PrincipalContext context = null;
        // The directory context is for this machine's own domain and is created only on domain
        // members; if it cannot be created it stays null and the name columns show "N/A".
        if (this.isDomainMember)
        {
            try
            {
                context = new PrincipalContext(ContextType.Domain);
            }
            catch { }
        }
        // The server handle is closed in the finally even if enumeration throws.
        IntPtr serverHandle = NativeMethods.WTSOpenServer(server);
        try
        {
            IntPtr userPtr = IntPtr.Zero;
            IntPtr domainPtr = IntPtr.Zero;
            IntPtr clientPtr = IntPtr.Zero;
            IntPtr infoPtr = IntPtr.Zero;
            // Reserved must be 0 and Version 1; count receives the number of entries in the
            // returned array.
            int enumResult = NativeMethods.WTSEnumerateSessions(serverHandle, 0, 1, ref sessionInfo, ref count);
            // Entries are laid out back to back, so each one starts structSize bytes after the
            // previous one.
            int structSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.SessionInfo));
            long current = 0;
            DateTime logonTime = DateTime.MinValue;
            DateTime connectTime = DateTime.MinValue;
            DateTime disconnectTime = DateTime.MinValue;
            // The pointer is held as a long so it can be advanced by structSize for each entry.
            current = (long)sessionInfo;
            uint bytes = 0;
            // A zero result means enumeration failed; nothing is listed and no array was returned
            // to free.
            if (enumResult != 0)
            {
                for (int index = 0; index < count; index++)
                {
                    NativeMethods.SessionInfo session = (NativeMethods.SessionInfo)System.Runtime.InteropServices.Marshal.PtrToStructure((System.IntPtr)current, typeof(NativeMethods.SessionInfo));
                    current += structSize;
                    NativeMethods.WTSQuerySessionInformation(serverHandle, session.SessionId, NativeMethods.AttributeKind.WTSDomainName, out domainPtr, out bytes);
                    NativeMethods.WTSQuerySessionInformation(serverHandle, session.SessionId, NativeMethods.AttributeKind.WTSUserName, out userPtr, out bytes);
                    NativeMethods.WTSQuerySessionInformation(serverHandle, session.SessionId, NativeMethods.AttributeKind.WTSClientName, out clientPtr, out bytes);
                    // This WTSSessionInfo buffer is freed at the end of the loop; the second query
                    // below has its own buffer, freed right after its times are read.
                    NativeMethods.WTSQuerySessionInformation(serverHandle, session.SessionId, NativeMethods.AttributeKind.WTSSessionInfo, out infoPtr, out bytes);
                    string userName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(userPtr);
                    string domainName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(domainPtr);
                    string clientName = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(clientPtr);
                    TimeSpan idle = new TimeSpan();
                    IntPtr sessionInfoPtr = IntPtr.Zero;
                    NativeMethods.WTSQuerySessionInformation(serverHandle, session.SessionId, NativeMethods.AttributeKind.WTSSessionInfo, out sessionInfoPtr, out bytes);
                    NativeMethods.SessionInfoEx info = (NativeMethods.SessionInfoEx)System.Runtime.InteropServices.Marshal.PtrToStructure(sessionInfoPtr, typeof(NativeMethods.SessionInfoEx));
                    // FILETIME values are converted to local time; a zero value converts to a time
                    // at the 1601 epoch, which the year checks below treat as not set.
                    logonTime = System.DateTime.FromFileTime(info.LogonTime);
                    connectTime = System.DateTime.FromFileTime(info.ConnectTime);
                    disconnectTime = System.DateTime.FromFileTime(info.DisconnectTime);
                    DateTime lastInput = System.DateTime.FromFileTime(info.LastInputTime);
                    DateTime now = System.DateTime.FromFileTime(info.CurrentTime);
                    // Idle time is measured on the server's clock: a current time of 10:05:30 and
                    // a last input of 10:00:00 give 5 minutes 30 seconds.
                    idle = now.Subtract(lastInput);
                    NativeMethods.WTSFreeMemory(sessionInfoPtr);
                    NativeMethods.ConnectState state = session.State;
                    // Sessions without a user name, such as listeners, produce no row but still
                    // have their buffers freed.
                    if (!string.IsNullOrEmpty(userName))
                    {
                        ListItemBuilder builder = new ListItemBuilder();
                        builder.Owner = this;
                        builder.Item = new System.Windows.Forms.ListViewItem();
                        // Sub-item order is: 0 "DOMAIN \ user", 1 server, 2 client, 3 display
                        // name, 4 description, 5 state, 6 idle, 7 logon, 8 connect, 9 disconnect,
                        // 10 session id. The action handlers read 1 for the server, 5 for the
                        // state and the last one for the id.
                        builder.Item.SubItems[0].Text = (string.Format("{0} \\ {1}", domainName, userName));
                        builder.Item.SubItems.Add(server);
                        builder.Item.SubItems.Add(clientName);
                        // Display name and description come from the directory by account name; a
                        // missing account or any lookup error gives "N/A" for both, so the columns
                        // stay aligned.
                        if (context != null)
                        {
                            if (!string.IsNullOrEmpty(userName))
                            {
                                try
                                {
                                    // The found principal is disposed once its two values are
                                    // copied.
                                    using (UserPrincipal principal = UserPrincipal.FindByIdentity(context, IdentityType.SamAccountName, userName))
                                    {
                                        if (principal != null)
                                        {
                                            builder.Item.SubItems.Add(principal.DisplayName);
                                            builder.Item.SubItems.Add(principal.Description);
                                        }
                                        else
                                        {
                                            builder.Item.SubItems.Add("N/A");
                                            builder.Item.SubItems.Add("N/A");
                                        }
                                    }
                                }
                                catch
                                {
                                    builder.Item.SubItems.Add("N/A");
                                    builder.Item.SubItems.Add("N/A");
                                }

                            }
                        }
                        else
                        {
                            builder.Item.SubItems.Add("N/A");
                            builder.Item.SubItems.Add("N/A");
                        }
                        // The state enum's name, for example "Active", which ShadowButton_Click
                        // and SendMessageButton_Click compare against.
                        builder.Item.SubItems.Add((state).ToString());
                        // A negative idle time is shown as "LOCAL CONSOLE"; an active session
                        // shows days, hours, minutes and seconds; any other state shows "--".
                        if (idle.TotalSeconds < 0)
                        {
                            builder.Item.SubItems.Add("LOCAL CONSOLE");
                        }
                        else if ((state).ToString().ToLower().Trim() == "active")
                        {
                            builder.Item.SubItems.Add(string.Format("{0} days, {1} hours {2} minutes {3} seconds", idle.Days, idle.Hours, idle.Minutes, idle.Seconds));
                        }
                        else
                        {
                            builder.Item.SubItems.Add("--");
                        }
                        // Year 1601 marks a time the server left at zero.
                        if (logonTime.Year != 1601)
                        {
                            builder.Item.SubItems.Add(logonTime.ToString());
                        }
                        else
                        {
                            builder.Item.SubItems.Add("--");
                        }
                        if (connectTime.Year != 1601)
                        {
                            builder.Item.SubItems.Add(connectTime.ToString());
                        }
                        else
                        {
                            builder.Item.SubItems.Add("--");
                        }
                        if (disconnectTime.Year != 1601)
                        {
                            builder.Item.SubItems.Add(disconnectTime.ToString());
                        }
                        else
                        {
                            builder.Item.SubItems.Add("--");
                        }
                        // The id is always the last sub-item, so handlers find it at
                        // SubItems.Count - 1.
                        builder.Item.SubItems.Add(session.SessionId.ToString());
                        // The row is complete before it is posted; AddItem runs on the UI thread
                        // when messages are next processed, which QueryButton_Click forces with
                        // DoEvents.
                        this.BeginInvoke(new System.Action(builder.AddItem));
                    }
                    // Frees the per-session strings and the first info buffer.
                    NativeMethods.WTSFreeMemory(userPtr);
                    NativeMethods.WTSFreeMemory(domainPtr);
                    NativeMethods.WTSFreeMemory(infoPtr);
                }
                // Frees the session array returned by the enumeration.
                NativeMethods.WTSFreeMemory(sessionInfo);
            }
        }
        finally
        {
            NativeMethods.WTSCloseServer(serverHandle);
        }
    }

    /// <summary>
    /// Forwards a click to the hidden credentials menu item.
    /// </summary>
    private void HiddenButton_Click(object sender, EventArgs e)
    {
        this.credentialsMenuItem.PerformClick();
    }

    /// <summary>
    /// A click on the current sort column reverses the order; a click on any other column makes it
    /// the sort column in ascending order, and the list is then re-sorted.
    /// </summary>
    private void SessionList_ColumnClick(object sender, ColumnClickEventArgs e)
    {
        System.Windows.Forms.ListView listView = (System.Windows.Forms.ListView)sender;
        if (e.Column == columnSorter.SortColumn)
        {
            if (this.columnSorter.Order == SortOrder.Ascending)
            {
                this.columnSorter.Order = SortOrder.Descending;
            }
            else
            {
                this.columnSorter.Order = SortOrder.Ascending;
            }
        }
        else
        {
            this.columnSorter.SortColumn = e.Column;
            this.columnSorter.Order = SortOrder.Ascending;
        }

        listView.Sort();
    }

    /// <summary>
    /// Case-insensitive, whitespace-trimmed match of a cached credential's ServerName with
    /// currentServer: " SRV01 " matches "srv01".
    /// </summary>
    private bool MatchesCurrentServer(LogonCredentials credential)
    {
        return credential.ServerName.Trim().ToLower() == this.currentServer.Trim().ToLower();
    }

    /// <summary>
    /// Same test as MatchesCurrentServer; used to pick the entry once the count has shown a match
    /// exists.
    /// </summary>
    private bool MatchesCurrentServerFirst(LogonCredentials credential)
    {
        return credential.ServerName.Trim().ToLower() == this.currentServer.Trim().ToLower();
    }

    /// <summary>
    /// Same test; used in the query's error handler to check whether a cached entry exists for the
    /// failing server.
    /// </summary>
    private bool MatchesCurrentServerOnError(LogonCredentials credential)
    {
        return credential.ServerName.Trim().ToLower() == this.currentServer.Trim().ToLower();
    }


    /// <summary>
    /// Same test; selects the cached entry the error handler removes.
    /// </summary>
    private bool MatchesCurrentServerExact(LogonCredentials credential)
    {
        return credential.ServerName.Trim().ToLower() == this.currentServer.Trim().ToLower();
    }

    private void SessionList_Click(object sender, EventArgs e)
    {

    }

    private void SessionList_DoubleClick(object sender, EventArgs e)
    {

    }

    private void ShutdownButton_Click(object sender, EventArgs e)
    {
        System.Windows.Forms.ListView.SelectedListViewItemCollection selected = this.sessionList.SelectedItems;
        // The button is enabled only when exactly one row is selected, so selected[0] exists here.
        int lastIndex = (selected[0].SubItems.Count - 1);
        if (selected.Count == 1)
        {
            string sessionName = selected[0].SubItems[0].Text;
            string serverName = selected[0].SubItems[1].Text;
            // Session id from the row's last sub-item, as QuerySessions placed it.
            int sessionId = int.Parse(selected[0].SubItems[lastIndex].Text);
            // The default button is the second one, No, so pressing Enter declines.
            DialogResult answer = System.Windows.Forms.MessageBox.Show(string.Format("Are you sure you want to 'CONNECT' into {0} session in {1} server ?", sessionName, serverName), "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer == DialogResult.Yes)
            {
                // The domain is taken from the row's server name the same way the query does:
                // "srv01.corp.example.com" gives "corp", and a bare name is used as it is.
                DomainFilter search = new DomainFilter();
                search.Domain = serverName;
                bool handled = false;
                if (serverName.Contains("."))
                {
                    search.Domain = serverName.Substring(serverName.IndexOf(".") + 1);
                    search.Domain = search.Domain.Split('.')[0];
                }
                if (MainForm.credentials.Where(search.MatchesDomain).Count() > 0)
                {
                    LogonCredentials credential = MainForm.credentials.Where(search.MatchesDomainFirst).First();
                    if (credential != null)
                    {
                        handled = credential.UserName.Contains("\\");
                        string domain = search.Domain;
                        string userName = string.Empty;
                        if (credential.UserName.Contains("\\"))
                        {
                            userName = credential.UserName.Substring(credential.UserName.IndexOf("\\") + 1);
                            if (Impersonation.ImpersonateUser(userName, domain, Impersonation.SecureStringToString(credential.Password), (credential.UserName)))
                            {
                                IntPtr serverHandle = NativeMethods.WTSOpenServer(serverName);
                                try
                                {
                                    // false means the call returns without waiting for the logoff
                                    // to finish.
                                    bool succeeded = NativeMethods.WTSLogoffSession(serverHandle, sessionId, false);
                                    // Read right after the call so the failure message below
                                    // describes this logoff.
                                    uint errorCode = NativeMethods.GetLastError();
                                    if (succeeded)
                                    {
                                        System.Windows.Forms.MessageBox.Show(string.Format("Target users {0} session in server {1} has been terminated successfully.", sessionName, serverName), "Termination Done .", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                                        // Re-runs the query so the list reflects the logoff.
                                        this.QueryButton_Click(sender, e);
                                    }
                                    else
                                    {
                                        string errorMessage = new System.ComponentModel.Win32Exception((int)errorCode).Message;
                                        System.Windows.Forms.MessageBox.Show(string.Format("Termination failed for {0}  session in server {1} : {2}", sessionName, serverName, errorMessage), "Termination Done .", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                    }
                                }
                                finally
                                {
                                    // The handle is closed and impersonation reverted whether the
                                    // logoff succeeded or threw.
                                    NativeMethods.WTSCloseServer(serverHandle);
                                    Impersonation.RevertToSelf();
                                }
                            }
                        }
                    }
                }
                // No usable domain credential: the logoff is attempted under the current identity.
                if (!handled)
                {
                    IntPtr serverHandle = NativeMethods.WTSOpenServer(serverName);
                    try
                    {
                        bool succeeded = NativeMethods.WTSLogoffSession(serverHandle, sessionId, false);
                        uint errorCode = NativeMethods.GetLastError();
                        if (succeeded)
                        {
                            System.Windows.Forms.MessageBox.Show(string.Format("Target users {0} session in server {1} has been terminated successfully.", sessionName, serverName), "Termination Done .", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                            this.QueryButton_Click(sender, e);
                        }
                        else
                        {
                            string errorMessage = new System.ComponentModel.Win32Exception((int)errorCode).Message;
                            System.Windows.Forms.MessageBox.Show(string.Format("Termination failed for {0}  session in server {1} : {2}", sessionName, serverName, errorMessage), "Termination Done .", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        }
                    }
                    finally
                    {
                        NativeMethods.WTSCloseServer(serverHandle);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Disconnects the single selected session after confirmation, following the same credential
    /// choice as the logoff handler, logs the outcome to the log file, and re-runs the query on
    /// success.
    /// </summary>
    private void DisconnectButton_Click(object sender, EventArgs e)
    {
        System.Windows.Forms.ListView.SelectedListViewItemCollection selected = this.sessionList.SelectedItems;
        int lastIndex = (selected[0].SubItems.Count - 1);
        // Reached with exactly one selection, since the button is disabled otherwise.
        if (selected.Count == 1)
        {
            string sessionName = selected[0].SubItems[0].Text;
            string serverName = selected[0].SubItems[1].Text;
            int sessionId = int.Parse(selected[0].SubItems[lastIndex].Text);
            DialogResult answer = System.Windows.Forms.MessageBox.Show(string.Format("Are you sure you want to 'DISCONNECT' user {0} from server {1} ?", sessionName, serverName), "Are you sure ?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer == DialogResult.Yes)
            {
                DomainFilter domainFilter = new DomainFilter();
                domainFilter.Domain = serverName;
                bool handled = false;
                if (serverName.Contains("."))
                {
                    domainFilter.Domain = serverName.Substring(serverName.IndexOf(".") + 1);
                    domainFilter.Domain = domainFilter.Domain.Split('.')[0];
                }
                if (MainForm.credentials.Where(domainFilter.MatchesDomain).Count() > 0)
                {
                    LogonCredentials credential = MainForm.credentials.Where(domainFilter.MatchesDomainFirst).First();
                    if (credential != null)
                    {
                        handled = credential.UserName.Contains("\\");
                        string domain = domainFilter.Domain;
                        string userName = string.Empty;
                        if (credential.UserName.Contains("\\"))
                        {
                            userName = credential.UserName.Substring(credential.UserName.IndexOf("\\") + 1);
                            if (Impersonation.ImpersonateUser(userName, domain, Impersonation.SecureStringToString(credential.Password), (credential.UserName)))
                            {
                                IntPtr serverHandle = NativeMethods.WTSOpenServer(serverName);
                                try
                                {
                                    // false means the call returns without waiting for the
                                    // disconnect to finish.
                                    bool succeeded = NativeMethods.WTSDisconnectSession(serverHandle, sessionId, false);
                                    if (succeeded)
                                    {
                                        WriteLog(string.Format("Target user {0} session in server {1} has been disconnected successfully.", sessionName, serverName));
                                        System.Windows.Forms.MessageBox.Show(string.Format("Target user {0} session in server {1} has been disconnected successfully.", sessionName, serverName), "Termination Done.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                                        this.QueryButton_Click(sender, e);
                                    }
                                    else
                                    {
                                        WriteLog(string.Format("Disconnection failed for {0}  session in server {1} ", sessionName, serverName));
                                        System.Windows.Forms.MessageBox.Show(string.Format("Disconnection failed for {0}  session in server {1} ", sessionName, serverName), "Termination Done.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                                    }
                                }
                                finally
                                {
                                    NativeMethods.WTSCloseServer(serverHandle);
                                    Impersonation.RevertToSelf();
                                }
                            }
                        }
                    }
                }
                // No usable domain credential: the disconnect is attempted under the current
                // identity.
                if (!handled)
                {
                    IntPtr serverHandle = NativeMethods.WTSOpenServer(serverName);
                    try
                    {
                        bool succeeded = NativeMethods.WTSDisconnectSession(serverHandle, sessionId, false);
                        if (succeeded)
                        {
                            WriteLog(string.Format("Target user {0} session in server {1} has been disconnected successfully.", sessionName, serverName));
                            System.Windows.Forms.MessageBox.Show(string.Format("Target user {0} session in server {1} has been disconnected successfully.", sessionName, serverName), "Termination Done.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                            this.QueryButton_Click(sender, e);
                        }
                        else
                        {
                            WriteLog(string.Format("Disconnection failed for {0}  session in server {1} ", sessionName, serverName));
                            System.Windows.Forms.MessageBox.Show(string.Format("Disconnection failed for {0}  session in server {1} ", sessionName, serverName), "Termination Done.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        }
                    }
                    finally
                    {
                        NativeMethods.WTSCloseServer(serverHandle);
                    }
                }
            }
        }

    }

    /// <summary>
    /// Appends one timestamped line to the log file. If the write fails, for example because
    /// another writer holds the file, it waits a random 100 to 999 milliseconds and retries once
    /// without the timestamp; a second failure propagates to the caller.
    /// </summary>
    internal static void WriteLog(string message)
    {
        try
        {
            using (StreamWriter writer = new StreamWriter(logFilePath, true))
            {
                writer.WriteLine(string.Format("{0} {1}", System.DateTime.Now, message));
            }
        }
        catch (System.Exception)
        {
            System.Threading.Thread.Sleep(new System.Random().Next(100, 1000));
            using (StreamWriter writer = new StreamWriter(logFilePath, true))
            {
                writer.WriteLine(message);
            }

        }
    }

    /// <summary>
    /// Opens the dashboard modally for the selected session's name, server and id.
    /// </summary>
    private void DashboardButton_Click(object sender, EventArgs e)
    {
        System.Windows.Forms.ListView.SelectedListViewItemCollection selected = this.sessionList.SelectedItems;
        int lastIndex = (selected[0].SubItems.Count - 1);
        if (selected.Count == 1)
        {
            string sessionName = selected[0].SubItems[0].Text;
            string serverName = selected[0].SubItems[1].Text;
            int sessionId = int.Parse(selected[0].SubItems[lastIndex].Text);
            DashboardForm dashboardForm = new DashboardForm(sessionName, serverName, sessionId);
            dashboardForm.ShowDialog();
        }
        else
        {
            System.Windows.Forms.MessageBox.Show("Please select one target session", "No sessions found", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
        }

    }

    /// <summary>
    /// Restores the saved default server and history into the combo box, then records whether this
    /// machine is a domain member. Settings errors are swallowed, but an IsMemberServer failure
    /// escapes the handler.
    /// </summary>
    private void MainForm_Load(object sender, EventArgs e)
    {
        try
        {
            this.currentServer = RDSSessionManager.Properties.Settings.Default["RDPManager_server"].ToString();
            if (!string.IsNullOrEmpty(currentServer))
            {
                // The saved default is added and selected first so the combo box shows it on
                // start.
                int index = this.serverComboBox.Items.Add(this.currentServer);
                this.serverComboBox.SelectedIndex = index;
            }
            this.credentialsTextBox.Text = this.currentServer;
            string history = RDSSessionManager.Properties.Settings.Default["RDPManager_history"].ToString();
            // The history is stored comma-separated with a trailing comma; RemoveEmptyEntries
            // drops the empty piece, so "a,b," gives "a" and "b".
            string[] entries = history.Split(new char[]
            {
                ','
            }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int position = 0; position < entries.Length; position++)
            {
                string entry = entries[position];
                // Skips the default server and any repeated entry; the combo box is sorted, so
                // saved order is not kept.
                if (!serverComboBox.Items.Contains(entry))
                {
                    this.serverComboBox.Items.Add(entry);
                }
            }
        }
        catch (System.Exception)
        {

        }
        // Called outside the try, so a failed join query is not swallowed here.
        if (IsMemberServer())
        {
            this.isDomainMember = true;
        }
    }

    private void CredentialsMenuItem_Click(object sender, EventArgs e)
    {

    }

    private void CredentialsTextBox_TextChanged(object sender, EventArgs e)
    {

    }

    private void CredentialsTextBox_MouseLeave(object sender, EventArgs e)
    {
    }

    private void CredentialsTextBox_Click(object sender, EventArgs e)
    {

    }

    private void CredentialsTextBox_Leave(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Collects the selected rows whose state is "active" in any letter case and opens the message
    /// form for them as (server, session name, id) items; non-active rows are skipped without
    /// notice.
    /// </summary>
    private void SendMessageButton_Click(object sender, EventArgs e)
    {
        System.Windows.Forms.ListView.SelectedListViewItemCollection selected = this.sessionList.SelectedItems;
        // The id position is taken from the first selected row and applied to every row, which
        // relies on all rows sharing one sub-item layout.
        int lastIndex = (selected[0].SubItems.Count - 1);
        // The shared list is emptied so the form never sees rows from an earlier click.
        MainForm.reportItems.Clear();
        if (selected.Count > 0)
        {
            foreach (ListViewItem item in selected)
            {
                // Sub-item 5 is the session state written by QuerySessions.
                if (item.SubItems[5].Text.ToLower() == "active")
                {
                    string sessionName = item.SubItems[0].Text;
                    string serverName = item.SubItems[1].Text;
                    int sessionId = int.Parse(item.SubItems[lastIndex].Text);
                    ListViewItem reportItem = new System.Windows.Forms.ListViewItem();
                    reportItem.Text = serverName;
                    reportItem.SubItems.Add(sessionName);
                    reportItem.SubItems.Add(sessionId.ToString());
                    reportItems.Add(reportItem);
                }
            }
            // If every selected session is inactive the list stays empty and a warning is shown
            // instead.
            if (reportItems.Count > 0)
            {
                SendMessageForm sendMessageForm = new SendMessageForm(reportItems);
                sendMessageForm.ShowDialog();
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Please select one and more sessions", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }

        }
    }

    /// <summary>
    /// No selection disables every action; several selected rows allow only Send Message; exactly
    /// one row enables all five.
    /// </summary>
    private void SessionList_SelectedIndexChanged(object sender, EventArgs e)
    {
        System.Windows.Forms.ListView.SelectedListViewItemCollection selected = this.sessionList.SelectedItems;
        if (selected.Count == 0)
        {
            this.shutdownButton.Enabled = false;
            this.disconnectButton.Enabled = false;
            this.dashboardButton.Enabled = false;
            this.sendMessageButton.Enabled = false;
            this.shadowButton.Enabled = false;
        }
        if (selected.Count > 1)
        {
            this.shutdownButton.Enabled = false;
            this.disconnectButton.Enabled = false;
            this.dashboardButton.Enabled = false;
            this.sendMessageButton.Enabled = true;
            this.shadowButton.Enabled = false;
        }
        else
        {
            if (selected.Count == 1)
            {
                this.shutdownButton.Enabled = true;
                this.disconnectButton.Enabled = true;
                this.dashboardButton.Enabled = true;
                this.sendMessageButton.Enabled = true;
                this.shadowButton.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Shadows the selected session with mstsc after confirmation. Only a state of exactly
    /// "Active", compared case-sensitively, is allowed, and mstsc must exist in the system
    /// directory.
    /// </summary>
    private void ShadowButton_Click(object sender, EventArgs e)
    {
        System.Windows.Forms.ListView.SelectedListViewItemCollection selected = this.sessionList.SelectedItems;
        int lastIndex = (selected[0].SubItems.Count - 1);
        if (selected.Count == 1)
        {
            string sessionName = selected[0].SubItems[0].Text;
            string serverName = selected[0].SubItems[1].Text;
            string state = selected[0].SubItems[5].Text;
            int sessionId = int.Parse(selected[0].SubItems[lastIndex].Text);
            if (state == "Active")
            {
                DialogResult answer = System.Windows.Forms.MessageBox.Show(string.Format("Are you sure you want to 'SHADOW' {0} session in server {1} ?", sessionName, serverName), "Shadow ?", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (answer == DialogResult.Yes && System.IO.File.Exists(System.Environment.SystemDirectory + "\\mstsc.exe"))
                {
                    DomainFilter shadowFilter = new DomainFilter();
                    // Default arguments connect to the server with /CONTROL and no session id.
                    string arguments = string.Format("/v:{0} /CONTROL", serverName);
                    Version osVersion = System.Environment.OSVersion.Version;
                    // On OS major version 6 with minor below 2, and an mstsc build of 7601 or
                    // later, /shadow with the session id is added: format item {2} is sessionId
                    // and {1} is not used.
                    if (osVersion.Major == 6 && osVersion.Minor < 2)
                    {
                        FileVersionInfo versionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Environment.SystemDirectory + "\\mstsc.exe");
                        if (versionInfo.FileBuildPart >= 7601)
                        {
                            arguments = string.Format("/v:{0} /shadow:{2} /CONTROL", serverName, sessionName, sessionId);
                        }
                    }
                    // An empty domain means only dotted server names look for a cached credential.
                    shadowFilter.Domain = string.Empty;
                    bool started = false;
                    if (serverName.Contains("."))
                    {
                        shadowFilter.Domain = serverName.Substring(serverName.IndexOf(".") + 1);
                        shadowFilter.Domain = shadowFilter.Domain.Split('.')[0];
                        if (MainForm.credentials.Where(shadowFilter.MatchesDomain).Count() > 0)
                        {
                            LogonCredentials credential = MainForm.credentials.Where(shadowFilter.MatchesDomainFirst).First();
                            if (credential != null)
                            {
                                started = credential.UserName.Contains("\\");
                                if (credential.UserName.Contains("\\"))
                                {
                                    try
                                    {
                                        ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(System.Environment.SystemDirectory + "\\mstsc.exe", arguments);
                                        // The process is started directly rather than through the
                                        // shell, with the user's roaming application data folder
                                        // as its working directory.
                                        startInfo.UseShellExecute = false;
                                        startInfo.WorkingDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                                        System.Diagnostics.Process.Start(startInfo);
                                    }
                                    finally
                                    {
                                        // Impersonation is reverted after the start attempt, even
                                        // if it throws.
                                        Impersonation.RevertToSelf();
                                    }
                                }
                            }
                        }
                    }
                    // Without a matching domain credential, mstsc is started under the current
                    // identity.
                    if (!started)
                    {
                        ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(System.Environment.SystemDirectory + "\\mstsc.exe", arguments);
                        startInfo.UseShellExecute = false;
                        startInfo.WorkingDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                        System.Diagnostics.Process.Start(startInfo);
                    }
                }
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(string.Format("The user {0} in server {1} is in {2} ", sessionName, serverName, state), "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }
    }

    /// <summary>
    /// Type-ahead search: keys pressed within 1.5 seconds of each other build a prefix, for example
    /// "c" then "o" searches "co", while a pause of 2 seconds before "s" starts over with "s". The
    /// first match, searching sub-items too from row 0, becomes the only selection and is scrolled
    /// into view.
    /// </summary>
    private void SessionList_KeyPress(object sender, KeyPressEventArgs e)
    {
        DateTime now = System.DateTime.Now;
        TimeSpan elapsed = now - this.lastKeyTime;
        // lastKeyTime starts at DateTime.MinValue, so the first key always begins a new search.
        if (elapsed.TotalSeconds >= 1.5)
        {
            this.searchText = string.Empty;
        }
        this.searchText = (this.searchText + e.KeyChar);
        // Searches sub-items as well as the first column, and matches on prefix.
        ListViewItem found = sessionList.FindItemWithText(this.searchText, true, 0, true);
        if (found != null)
        {
            this.sessionList.SelectedItems.Clear();
            found.Selected = true;
            this.sessionList.Items[found.Index].Selected = true;
            this.sessionList.EnsureVisible(found.Index);
            this.sessionList.Select();
        }
        this.lastKeyTime = now;
        // Marks the key handled so the list's own single-character search does not also move the
        // selection.
        e.Handled = true;
    }

    private void CredentialsMenuItem_DropDownClosed(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// Saves every combo box entry as the comma-separated history, each followed by a comma; save
    /// failures are written to the log file rather than blocking the close.
    /// </summary>
    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        string history = string.Empty;
        foreach (object entry in this.serverComboBox.Items)
        {
            history = history + entry.ToString() + ",";
        }
        try
        {
            RDSSessionManager.Properties.Settings.Default["RDPManager_history"] = history;
            RDSSessionManager.Properties.Settings.Default.Save();
        }
        catch (System.Exception error)
        {
            WriteLog(string.Format("Save history error {0}", error.ToString()));
        }
    }

    /// <summary>
    /// Removes the selected server from the history list and selects the first remaining entry, if
    /// any.
    /// </summary>
    private void RemoveServerButton_Click(object sender, EventArgs e)
    {

        this.serverComboBox.Items.Remove(serverComboBox.SelectedItem);
        if (this.serverComboBox.Items.Count > 0)
        {
            serverComboBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Makes the combo box text the current and saved default server, adding it to the list first
    /// if it is new.
    /// </summary>
    private void DefaultServerButton_Click(object sender, EventArgs e)
    {
        this.currentServer = serverComboBox.Text;
        if (!this.serverComboBox.Items.Contains(serverComboBox.Text))
        {
            int index = this.serverComboBox.Items.Add(serverComboBox.Text);
            serverComboBox.SelectedIndex = index;
        }
        RDSSessionManager.Properties.Settings.Default["RDPManager_server"] = this.currentServer;
        RDSSessionManager.Properties.Settings.Default.Save();
    }

    /// <summary>
    /// Releases the components container, which holds the tooltip and the error provider, along
    /// with the form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            if (this.components != null)
            {
                this.components.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Creates the controls, sets their layout, and attaches every event handler used above. The
    /// session list uses Details view with full-row select, and the tooltip and error provider are
    /// registered with components so Dispose releases them.
    /// </summary>
    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
        this.queryButton = new System.Windows.Forms.Button();
        this.sessionList = new System.Windows.Forms.ListView();
        this.sessionNameColumn = new System.Windows.Forms.ColumnHeader();
        this.userNameColumn = new System.Windows.Forms.ColumnHeader();
        this.sessionIdColumn = new System.Windows.Forms.ColumnHeader();
        this.serverColumn = new System.Windows.Forms.ColumnHeader();
        this.logonDateColumn = new System.Windows.Forms.ColumnHeader();
        this.lastInputColumn = new System.Windows.Forms.ColumnHeader();
        this.currentIdleColumn = new System.Windows.Forms.ColumnHeader();
        this.creationTimeColumn = new System.Windows.Forms.ColumnHeader();
        this.lastTerminationColumn = new System.Windows.Forms.ColumnHeader();
        this.lastInitializingColumn = new System.Windows.Forms.ColumnHeader();
        this.hiddenButton = new System.Windows.Forms.Button();
        this.statusStrip = new System.Windows.Forms.StatusStrip();
        this.progressBar = new System.Windows.Forms.ToolStripProgressBar();
        this.statusLabel = new System.Windows.Forms.ToolStripStatusLabel();
        this.summaryLabel = new System.Windows.Forms.ToolStripStatusLabel();
        this.shutdownButton = new System.Windows.Forms.Button();
        this.disconnectButton = new System.Windows.Forms.Button();
        this.dashboardButton = new System.Windows.Forms.Button();
        this.menuStrip = new System.Windows.Forms.MenuStrip();
        this.credentialsMenuItem = new System.Windows.Forms.ToolStripMenuItem();
        this.credentialsTextBox = new System.Windows.Forms.ToolStripTextBox();
        this.sendMessageButton = new System.Windows.Forms.Button();
        this.shadowButton = new System.Windows.Forms.Button();
        this.toolTip = new System.Windows.Forms.ToolTip(this.components);
        this.defaultServerButton = new System.Windows.Forms.Button();
        this.removeServerButton = new System.Windows.Forms.Button();
        this.errorProvider = new System.Windows.Forms.ErrorProvider(this.components);
        this.serverComboBox = new System.Windows.Forms.ComboBox();
        this.sessionsGroupBox = new System.Windows.Forms.GroupBox();
        this.serverGroupBox = new System.Windows.Forms.GroupBox();
        this.statusStrip.SuspendLayout();
        this.menuStrip.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).BeginInit();
        this.sessionsGroupBox.SuspendLayout();
        this.serverGroupBox.SuspendLayout();
        this.SuspendLayout();
        // 
        // queryButton
        // 
        this.queryButton.Location = new System.Drawing.Point(239, 19);
        this.queryButton.Name = "queryButton";
        this.queryButton.Size = new System.Drawing.Size(115, 23);
        this.queryButton.TabIndex = 0;
        this.queryButton.Text = "Query";
        this.toolTip.SetToolTip(this.queryButton, "Press Query to refresh information");
        this.queryButton.UseVisualStyleBackColor = true;
        this.queryButton.Click += new System.EventHandler(this.QueryButton_Click);
        // 
        // sessionList
        // 
        this.sessionList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
                    | System.Windows.Forms.AnchorStyles.Left) 
                    | System.Windows.Forms.AnchorStyles.Right)));
        this.sessionList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
        this.sessionNameColumn,
        this.userNameColumn,
        this.sessionIdColumn,
        this.serverColumn,
        this.logonDateColumn,
        this.lastInputColumn,
        this.currentIdleColumn,
        this.creationTimeColumn,
        this.lastTerminationColumn,
        this.lastInitializingColumn});
        this.sessionList.FullRowSelect = true;
        this.sessionList.GridLines = true;
        this.sessionList.HideSelection = false;
        this.sessionList.Location = new System.Drawing.Point(12, 85);
        this.sessionList.Name = "sessionList";
        this.sessionList.Size = new System.Drawing.Size(974, 494);
        this.sessionList.TabIndex = 1;
        this.sessionList.UseCompatibleStateImageBehavior = false;
        this.sessionList.View = System.Windows.Forms.View.Details;
        this.sessionList.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.SessionList_ColumnClick);
        this.sessionList.SelectedIndexChanged += new System.EventHandler(this.SessionList_SelectedIndexChanged);
        this.sessionList.Click += new System.EventHandler(this.SessionList_Click);
        this.sessionList.DoubleClick += new System.EventHandler(this.SessionList_DoubleClick);
        this.sessionList.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.SessionList_KeyPress);
        // 
        // sessionNameColumn
        // 
        this.sessionNameColumn.Text = "Session Name";
        this.sessionNameColumn.Width = 150;
        // 
        // userNameColumn
        // 
        this.userNameColumn.Text = "User Name";
        this.userNameColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.userNameColumn.Width = 150;
        // 
        // sessionIdColumn
        // 
        this.sessionIdColumn.Text = "Session ID";
        this.sessionIdColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.sessionIdColumn.Width = 80;
        // 
        // serverColumn
        // 
        this.serverColumn.Text = "Server";
        this.serverColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.serverColumn.Width = 160;
        // 
        // logonDateColumn
        // 
        this.logonDateColumn.Text = "Logon Date";
        this.logonDateColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.logonDateColumn.Width = 160;
        // 
        // lastInputColumn
        // 
        this.lastInputColumn.Text = "last UI input";
        this.lastInputColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.lastInputColumn.Width = 130;
        // 
        // currentIdleColumn
        // 
        this.currentIdleColumn.Text = "Current Idle";
        this.currentIdleColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.currentIdleColumn.Width = 122;
        // 
        // creationTimeColumn
        // 
        this.creationTimeColumn.Text = "Creation Time";
        this.creationTimeColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.creationTimeColumn.Width = 122;
        // 
        // lastTerminationColumn
        // 
        this.lastTerminationColumn.Text = "Last Termination";
        this.lastTerminationColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.lastTerminationColumn.Width = 122;
        // 
        // lastInitializingColumn
        // 
        this.lastInitializingColumn.Text = "Last Initializing";
        this.lastInitializingColumn.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
        this.lastInitializingColumn.Width = 122;
        // 
        // hiddenButton
        // 
        this.hiddenButton.Location = new System.Drawing.Point(920, 27);
        this.hiddenButton.Name = "hiddenButton";
        this.hiddenButton.Size = new System.Drawing.Size(10, 23);
        this.hiddenButton.TabIndex = 2;
        this.hiddenButton.Text = "hiddenButton";
        this.hiddenButton.UseVisualStyleBackColor = true;
        this.hiddenButton.Visible = false;
        this.hiddenButton.Click += new System.EventHandler(this.HiddenButton_Click);
        // 
        // statusStrip
        // 
        this.statusStrip.AutoSize = false;
        this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.progressBar,
        this.statusLabel,
        this.summaryLabel});
        this.statusStrip.Location = new System.Drawing.Point(0, 582);
        this.statusStrip.Name = "statusStrip";
        this.statusStrip.Size = new System.Drawing.Size(998, 22);
        this.statusStrip.TabIndex = 3;
        // 
        // progressBar
        // 
        this.progressBar.Name = "progressBar";
        this.progressBar.Size = new System.Drawing.Size(100, 16);
        // 
        // statusLabel
        // 
        this.statusLabel.Name = "statusLabel";
        this.statusLabel.Size = new System.Drawing.Size(0, 17);
        // 
        // summaryLabel
        // 
        this.summaryLabel.Name = "summaryLabel";
        this.summaryLabel.Size = new System.Drawing.Size(0, 17);
        // 
        // shutdownButton
        // 
        this.shutdownButton.Location = new System.Drawing.Point(336, 19);
        this.shutdownButton.Name = "shutdownButton";
        this.shutdownButton.Size = new System.Drawing.Size(92, 23);
        this.shutdownButton.TabIndex = 4;
        this.shutdownButton.Text = "Shutdown";
        this.toolTip.SetToolTip(this.shutdownButton, "Disconnect then login account  from terminated \'Active\' session \r\nby double click" +
    " or press this button");
        this.shutdownButton.UseVisualStyleBackColor = true;
        this.shutdownButton.Click += new System.EventHandler(this.ShutdownButton_Click);
        // 
        // disconnectButton
        // 
        this.disconnectButton.Location = new System.Drawing.Point(226, 19);
        this.disconnectButton.Name = "disconnectButton";
        this.disconnectButton.Size = new System.Drawing.Size(92, 23);
        this.disconnectButton.TabIndex = 5;
        this.disconnectButton.Text = "Disconnect";
        this.toolTip.SetToolTip(this.disconnectButton, "To disconnect an \'Active\'  session,\r\nSelect session in list\r\nthen double click or" +
    " press this button");
        this.disconnectButton.UseVisualStyleBackColor = true;
        this.disconnectButton.Click += new System.EventHandler(this.DisconnectButton_Click);
        // 
        // dashboardButton
        // 
        this.dashboardButton.Location = new System.Drawing.Point(113, 19);
        this.dashboardButton.Name = "dashboardButton";
        this.dashboardButton.Size = new System.Drawing.Size(92, 23);
        this.dashboardButton.TabIndex = 7;
        this.dashboardButton.Text = "Dashboard";
        this.toolTip.SetToolTip(this.dashboardButton, "Open dashboard monitoring\rSelect session in list\rthen double click or press this " +
    "button");
        this.dashboardButton.UseVisualStyleBackColor = true;
        this.dashboardButton.Click += new System.EventHandler(this.DashboardButton_Click);
        // 
        // menuStrip
        // 
        this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.credentialsMenuItem});
        this.menuStrip.Location = new System.Drawing.Point(0, 0);
        this.menuStrip.Name = "menuStrip1";
        this.menuStrip.Size = new System.Drawing.Size(998, 24);
        this.menuStrip.TabIndex = 8;
        this.menuStrip.Text = "menuStrip1";
        // 
        // credentialsMenuItem
        // 
        this.credentialsMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
        this.credentialsTextBox});
        this.credentialsMenuItem.Name = "credentialsMenuItem";
        this.credentialsMenuItem.Size = new System.Drawing.Size(204, 20);
        this.credentialsMenuItem.Text = "Alternate Credentials";
        this.credentialsMenuItem.Visible = false;
        this.credentialsMenuItem.DropDownClosed += new System.EventHandler(this.CredentialsMenuItem_DropDownClosed);
        this.credentialsMenuItem.Click += new System.EventHandler(this.CredentialsMenuItem_Click);
        // 
        // credentialsTextBox
        // 
        this.credentialsTextBox.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Append;
        this.credentialsTextBox.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.AllSystemSources;
        this.credentialsTextBox.Name = "credentialsTextBox";
        this.credentialsTextBox.Size = new System.Drawing.Size(200, 23);
        this.credentialsTextBox.Text = "username@domain.example";
        this.credentialsTextBox.ToolTipText = "Enter your account with dimain suffix ( username@domain.example , user@contoso.example ,"+
            " AD\\user ...) ";
        this.credentialsTextBox.Leave += new System.EventHandler(this.CredentialsTextBox_Leave);
        this.credentialsTextBox.Click += new System.EventHandler(this.CredentialsTextBox_Click);
        this.credentialsTextBox.MouseLeave += new System.EventHandler(this.CredentialsTextBox_MouseLeave);
        this.credentialsTextBox.TextChanged += new System.EventHandler(this.CredentialsTextBox_TextChanged);
        // 
        // sendMessageButton
        // 
        this.sendMessageButton.Location = new System.Drawing.Point(446, 19);
        this.sendMessageButton.Name = "sendMessageButton";
        this.sendMessageButton.Size = new System.Drawing.Size(85, 23);
        this.sendMessageButton.TabIndex = 9;
        this.sendMessageButton.Text = "Send Message";
        this.toolTip.SetToolTip(this.sendMessageButton, "Place cursor inside query list\r\nHold Control , Left Button mouse to make multiple" +
    " selections \r\nThen press send to send message to all users selected");
        this.sendMessageButton.UseVisualStyleBackColor = true;
        this.sendMessageButton.Click += new System.EventHandler(this.SendMessageButton_Click);
        // 
        // shadowButton
        // 
        this.shadowButton.Location = new System.Drawing.Point(16, 19);
        this.shadowButton.Name = "shadowButton";
        this.shadowButton.Size = new System.Drawing.Size(75, 23);
        this.shadowButton.TabIndex = 10;
        this.shadowButton.Text = "Shadow";
        this.toolTip.SetToolTip(this.shadowButton, resources.GetString("shadowButton.ToolTip"));
        this.shadowButton.UseVisualStyleBackColor = true;
        this.shadowButton.Click += new System.EventHandler(this.ShadowButton_Click);
        // 
        // toolTip
        // 
        this.toolTip.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
        this.toolTip.ToolTipTitle = "Information";
        // 
        // defaultServerButton
        // 
        this.defaultServerButton.AutoSize = true;
        this.defaultServerButton.BackgroundImage = Resources.GetDefaultServerBitmap();
        this.defaultServerButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
        this.defaultServerButton.Image = Resources.GetDefaultServerBitmap();
        this.defaultServerButton.Location = new System.Drawing.Point(173, 18);
        this.defaultServerButton.Name = "defaultServerButton";
        this.defaultServerButton.Size = new System.Drawing.Size(22, 22);
        this.defaultServerButton.TabIndex = 14;
        this.toolTip.SetToolTip(this.defaultServerButton, "Remove selected item from history");
        this.defaultServerButton.UseVisualStyleBackColor = true;
        this.defaultServerButton.Click += new System.EventHandler(this.DefaultServerButton_Click);
        // 
        // removeServerButton
        // 
        this.removeServerButton.AutoSize = true;
        this.removeServerButton.BackgroundImage = Resources.GetRemoveServerBitmap();
        this.removeServerButton.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
        this.removeServerButton.Image = Resources.GetRemoveServerBitmap();
        this.removeServerButton.Location = new System.Drawing.Point(201, 18);
        this.removeServerButton.Name = "removeServerButton";
        this.removeServerButton.Size = new System.Drawing.Size(22, 22);
        this.removeServerButton.TabIndex = 13;
        this.toolTip.SetToolTip(this.removeServerButton, "Press this button to make new selected\r\nserver as default server at next Star");
        this.removeServerButton.UseVisualStyleBackColor = true;
        this.removeServerButton.Click += new System.EventHandler(this.RemoveServerButton_Click);
        // 
        // errorProvider
        // 
        this.errorProvider.ContainerControl = this;
        // 
        // serverComboBox
        // 
        this.serverComboBox.FormattingEnabled = true;
        this.serverComboBox.Location = new System.Drawing.Point(6, 19);
        this.serverComboBox.Name = "serverComboBox";
        this.serverComboBox.Size = new System.Drawing.Size(167, 21);
        this.serverComboBox.Sorted = true;
        this.serverComboBox.TabIndex = 12;
        this.toolTip.SetToolTip(this.serverComboBox, "Enter your target \r\nserver name to query\r\nremote user session");
        // 
        // sessionsGroupBox
        // 
        this.sessionsGroupBox.Controls.Add(this.shadowButton);
        this.sessionsGroupBox.Controls.Add(this.dashboardButton);
        this.sessionsGroupBox.Controls.Add(this.disconnectButton);
        this.sessionsGroupBox.Controls.Add(this.shutdownButton);
        this.sessionsGroupBox.Controls.Add(this.sendMessageButton);
        this.sessionsGroupBox.Location = new System.Drawing.Point(378, 28);
        this.sessionsGroupBox.Name = "sessionsGroupBox";
        this.sessionsGroupBox.Size = new System.Drawing.Size(552, 52);
        this.sessionsGroupBox.TabIndex = 14;
        this.sessionsGroupBox.TabStop = false;
        this.sessionsGroupBox.Text = "Terminal Service Sessions managements";
        // 
        // serverGroupBox
        // 
        this.serverGroupBox.Controls.Add(this.defaultServerButton);
        this.serverGroupBox.Controls.Add(this.serverComboBox);
        this.serverGroupBox.Controls.Add(this.queryButton);
        this.serverGroupBox.Controls.Add(this.removeServerButton);
        this.serverGroupBox.Location = new System.Drawing.Point(12, 28);
        this.serverGroupBox.Name = "serverGroupBox";
        this.serverGroupBox.Size = new System.Drawing.Size(360, 52);
        this.serverGroupBox.TabIndex = 15;
        this.serverGroupBox.TabStop = false;
        // 
        // MainForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(998, 604);
        this.Controls.Add(this.serverGroupBox);
        this.Controls.Add(this.sessionsGroupBox);
        this.Controls.Add(this.statusStrip);
        this.Controls.Add(this.menuStrip);
        this.Controls.Add(this.hiddenButton);
        this.Controls.Add(this.sessionList);
        this.MainMenuStrip = this.menuStrip;
        this.Name = "MainForm";
        this.Text = "RDSSessionManager";
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
        this.Load += new System.EventHandler(this.MainForm_Load);
        this.statusStrip.ResumeLayout(false);
        this.statusStrip.PerformLayout();
        this.menuStrip.ResumeLayout(false);
        this.menuStrip.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.errorProvider)).EndInit();
        this.sessionsGroupBox.ResumeLayout(false);
        this.serverGroupBox.ResumeLayout(false);
        this.serverGroupBox.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();

    }

    /// <summary>
    /// Predicate holder for LINQ Where calls that pick cached credentials by domain label.
    /// </summary>
    private sealed class DomainFilter
    {
        /// <summary>
        /// Domain label to match: the first label after the host in a dotted server name, the bare
        /// server name, or empty in the shadow handler.
        /// </summary>
        public string Domain;

        /// <summary>
        /// Case-insensitive, whitespace-trimmed match of the credential's Domain with this filter's
        /// Domain: " CORP " matches "corp".
        /// </summary>
        public bool MatchesDomain(LogonCredentials credential)
        {
            return credential.Domain.Trim().ToLower() == this.Domain.Trim().ToLower();
        }

        /// <summary>
        /// Same test as MatchesDomain; used to pick the entry once the count has shown a match
        /// exists.
        /// </summary>
        public bool MatchesDomainFirst(LogonCredentials credential)
        {
            return credential.Domain.Trim().ToLower() == this.Domain.Trim().ToLower();
        }
    }

    private sealed partial class ScanState
    {
        /// <summary>
        /// List handed to the parallel workers; a new list is assigned before each run.
        /// </summary>
        public System.Collections.Generic.List<string> Results;
        /// <summary>
        /// Concurrent queue, because up to four workers may add exceptions at the same time.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<System.Exception> Errors;
        /// <summary>
        /// The form that started the run, set before the workers begin.
        /// </summary>
        public MainForm Owner;

        /// <summary>
        /// Pairs one name with the ScanState it belongs to.
        /// </summary>
        internal sealed class ScanItem
        {
            public ScanState Parent;
            public string Name;
        }
    }

    private sealed partial class WmiQueryState
    {
        /// <summary>
        /// List of names for the process workers; a new list is assigned before each run.
        /// </summary>
        public System.Collections.Generic.List<string> Names;
        /// <summary>
        /// Concurrent queue, because up to four workers may add exceptions at the same time.
        /// </summary>
        public System.Collections.Concurrent.ConcurrentQueue<System.Exception> Errors;
        /// <summary>
        /// The form that started the run, set before the workers begin.
        /// </summary>
        public MainForm Owner;

        /// <summary>
        /// Pairs one name with the WmiQueryState it belongs to.
        /// </summary>
        internal sealed class WmiItem
        {
            public WmiQueryState Parent;
            public string Name;
        }
    }

    private sealed partial class ListItemBuilder
    {
        /// <summary>
        /// A row with all 11 sub-items already filled in by QuerySessions before AddItem is posted
        /// to the UI thread.
        /// </summary>
        public System.Windows.Forms.ListViewItem Item;
        /// <summary>
        /// The form whose session list receives the row.
        /// </summary>
        public MainForm Owner;
    }
}
