/*
 * Logs a user on with the given credentials, impersonates that logon, and keeps its token in a
 * static field until RevertToSelf drops the impersonation and closes the token. Also copies a
 * SecureString into a managed string.
 */
using System;
using System.Runtime.InteropServices;

internal static class Impersonation
{
    /// <summary>
    /// Win32 logon type 9 uses the new credentials only for outbound network access, while the
    /// local identity stays the same.
    /// </summary>
    private const int LogonNewCredentials = 9;
    private const int ProviderWinNT50 = 3;
    private static IntPtr token = IntPtr.Zero;

    public static bool ImpersonateUser(string userName, string domain, string password, string fullUserName)
    {
        if (!NativeMethods.LogonUser(userName, domain, password, LogonNewCredentials, ProviderWinNT50, out token))
        {
            return false;
        }
        return NativeMethods.ImpersonateLoggedOnUser(token);
    }

    public static void RevertToSelf()
    {
        // Impersonation is ended before the token handle is closed.
        NativeMethods.RevertToSelf();
        if (token != IntPtr.Zero)
        {
            NativeMethods.CloseHandle(token);
            token = IntPtr.Zero;
        }
    }

    public static string SecureStringToString(System.Security.SecureString value)
    {
        IntPtr pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
        try
        {
            return Marshal.PtrToStringUni(pointer);
        }
        finally
        {
            // The unmanaged plain-text copy is zeroed and freed even if the conversion throws.
            Marshal.ZeroFreeGlobalAllocUnicode(pointer);
        }
    }
}
