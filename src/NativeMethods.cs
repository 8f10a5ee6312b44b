using System;
using System.Runtime.InteropServices;
using System.Text;

internal static class NativeMethods
{
    internal enum JoinStatus
    {
        NetSetupUnknownStatus = 0,
        NetSetupUnjoined,
        NetSetupWorkgroupName,
        NetSetupDomainName
    }

    /// <summary>
    /// The explicit values follow the WTS_INFO_CLASS numbering. Members are not contiguous, so a
    /// new one needs its own value.
    /// </summary>
    internal enum AttributeKind
    {
        WTSUserName = 5,
        WTSDomainName = 7,
        WTSClientName = 10,
        WTSSessionInfo = 24
    }

    /// <summary>
    /// Declaration order sets the values, which must follow WTS_CONNECTSTATE_CLASS from Active = 0.
    /// Reordering misreads every state.
    /// </summary>
    internal enum ConnectState
    {
        Active,
        Connected,
        ConnectQuery,
        Shadow,
        Disconnected,
        Idle,
        Listen,
        Reset,
        Down,
        Init
    }

    /// <summary>
    /// Size must hold the marshalled size of this struct before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct CredUiInfo
    {
        public int Size;
        public IntPtr ParentWindow;
        public string MessageText;
        public string CaptionText;
        public IntPtr Banner;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct SessionInfo
    {
        public int SessionId;
        public string WinStationName;
        public ConnectState State;
    }

    /// <summary>
    /// Field order and the fixed string lengths fix the byte layout. Changing either shifts every
    /// later field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct SessionInfoEx
    {
        public ConnectState State;
        public int SessionId;
        public int IncomingBytes;
        public int OutgoingBytes;
        public int IncomingFrames;
        public int OutgoingFrames;
        public int IncomingCompressedBytes;
        public int OutgoingCompressedBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string WinStationName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
        public string UserName;
        public long ConnectTime;
        public long DisconnectTime;
        public long LastInputTime;
        public long LogonTime;
        public long CurrentTime;
    }

    /// <summary>
    /// Its marshalled size is the stride used to walk the enumerated buffer, so adding a field
    /// breaks the walk.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct ProcessInfo
    {
        public int SessionId;
        public int ProcessId;
        public string ProcessName;
        public IntPtr UserSid;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    internal struct NetResource
    {
        public int Scope;
        public int Type;
        public int DisplayType;
        public int Usage;
        public string LocalName;
        public string RemoteName;
        public string Comment;
        public string Provider;
    }

    [DllImport("credui.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern int CredUIPromptForWindowsCredentials(ref CredUiInfo info, int authError, ref uint authPackage, IntPtr inBuffer, uint inSize, out IntPtr outBuffer, out uint outSize, ref bool save, int flags);

    [DllImport("credui.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern bool CredUnPackAuthenticationBuffer(int flags, IntPtr buffer, uint size, StringBuilder userName, ref int userLength, StringBuilder domainName, ref int domainLength, StringBuilder password, ref int passwordLength);

    /// <summary>
    /// The returned domainName buffer must be released with NetApiBufferFree. A return of 0 means
    /// success.
    /// </summary>
    [DllImport("netapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern int NetGetJoinInformation(string server, out IntPtr domainName, out JoinStatus status);

    [DllImport("netapi32.dll", SetLastError = true)]
    internal static extern int NetApiBufferFree(IntPtr buffer);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern IntPtr WTSOpenServer(string serverName);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    internal static extern void WTSCloseServer(IntPtr server);

    /// <summary>
    /// A nonzero return means success. The returned array is released with WTSFreeMemory.
    /// </summary>
    [DllImport("wtsapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern int WTSEnumerateSessions(IntPtr server, int reserved, int version, ref IntPtr sessionInfo, ref int count);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern bool WTSQuerySessionInformation(IntPtr server, int sessionId, AttributeKind infoClass, out IntPtr buffer, out uint bytes);

    [DllImport("wtsapi32.dll")]
    internal static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    internal static extern bool WTSDisconnectSession(IntPtr server, int sessionId, bool wait);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    internal static extern bool WTSLogoffSession(IntPtr server, int sessionId, bool wait);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern bool WTSSendMessage(IntPtr server, int sessionId, string title, int titleLength, string message, int messageLength, int style, int timeout, out int response, bool wait);

    [DllImport("wtsapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern bool WTSEnumerateProcesses(IntPtr server, int reserved, int version, ref IntPtr processInfo, ref int count);

    /// <summary>
    /// A token it returns must be closed with CloseHandle.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

    /// <summary>
    /// Each successful call must be followed by RevertToSelf on the same thread.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool ImpersonateLoggedOnUser(IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true)]
    internal static extern bool RevertToSelf();

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool CloseHandle(IntPtr handle);

    [DllImport("mpr.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    internal static extern int WNetAddConnection2(ref NetResource resource, string password, string userName, int flags);

    /// <summary>
    /// Reads the code the marshaller saved for SetLastError imports. A direct GetLastError call
    /// could see a value the runtime overwrote.
    /// </summary>
    internal static uint GetLastError()
    {
        return (uint)Marshal.GetLastWin32Error();
    }

    /// <summary>
    /// This is for buffers allocated with CoTaskMemAlloc, such as outBuffer from
    /// CredUIPromptForWindowsCredentials.
    /// </summary>
    internal static void CoTaskMemFree(IntPtr buffer)
    {
        Marshal.FreeCoTaskMem(buffer);
    }
}
