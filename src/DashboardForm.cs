/*
 * Shows the processes that a Remote Desktop Services server reports for one session, in a details
 * list that fills the window. The constructor builds the list and immediately calls ListProcesses.
 * ListProcesses opens the server, enumerates every process on it, adds a name and ID row for each
 * one whose session ID matches, and closes the server handle in a finally block. If enumeration
 * fails, the list gets a single row holding the Win32 error text instead.
 */
using System;
using System.Windows.Forms;

// The Dashboard: the processes of one session on one server.
public sealed class DashboardForm : Form
{
    private ListView processList;

    public DashboardForm(string sessionName, string serverName, int sessionId)
    {
        this.processList = new System.Windows.Forms.ListView();
        this.processList.Dock = System.Windows.Forms.DockStyle.Fill;
        this.processList.FullRowSelect = true;
        this.processList.GridLines = true;
        this.processList.View = System.Windows.Forms.View.Details;
        this.processList.Columns.Add("Process Name", 250);
        this.processList.Columns.Add("Process ID", 100);
        this.ClientSize = new System.Drawing.Size(400, 400);
        this.Controls.Add(this.processList);
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = string.Format("Dashboard of {0} session {1} in server {2}", sessionName, sessionId, serverName);
        this.ListProcesses(serverName, sessionId);
    }

    private void ListProcesses(string serverName, int sessionId)
    {
        IntPtr serverHandle = NativeMethods.WTSOpenServer(serverName);
        try
        {
            IntPtr processInfo = IntPtr.Zero;
            int count = 0;
            // Reserved must be 0 and Version 1; on success processInfo points to count consecutive
            // ProcessInfo records.
            if (!NativeMethods.WTSEnumerateProcesses(serverHandle, 0, 1, ref processInfo, ref count))
            {
                string errorMessage = new System.ComponentModel.Win32Exception((int)NativeMethods.GetLastError()).Message;
                this.processList.Items.Add(new System.Windows.Forms.ListViewItem(new string[] { errorMessage, string.Empty }));
                return;
            }
            int structSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(NativeMethods.ProcessInfo));
            for (int index = 0; index < count; index++)
            {
                // Each record is copied out from its own byte offset; for example, index 2 starts
                // at processInfo plus 2 * structSize.
                NativeMethods.ProcessInfo process = (NativeMethods.ProcessInfo)System.Runtime.InteropServices.Marshal.PtrToStructure((IntPtr)((long)processInfo + (index * structSize)), typeof(NativeMethods.ProcessInfo));
                if (process.SessionId == sessionId)
                {
                    this.processList.Items.Add(new System.Windows.Forms.ListViewItem(new string[] { process.ProcessName, process.ProcessId.ToString() }));
                }
            }
            NativeMethods.WTSFreeMemory(processInfo);
        }
        finally
        {
            NativeMethods.WTSCloseServer(serverHandle);
        }
    }
}
