/*
 * Sends one typed message to each listed session and shows each session's outcome in a Result
 * column. Each row passed in carries the server name as its text and the session ID as its third
 * sub-item, in Server, Session Name, Session ID order. On Send, the handler opens each row's
 * server and sends with a title naming the current Windows user. It then writes "Sent" or the
 * Win32 error text into the fourth column and always closes the server handle.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

// Send Message: the target sessions, the message and each session's result.
public sealed class SendMessageForm : Form
{
    private ListView targetList;
    private TextBox messageTextBox;
    private Button sendButton;

    public SendMessageForm(List<ListViewItem> items)
    {
        this.targetList = new System.Windows.Forms.ListView();
        this.targetList.Dock = System.Windows.Forms.DockStyle.Fill;
        this.targetList.GridLines = true;
        this.targetList.View = System.Windows.Forms.View.Details;
        this.targetList.Columns.Add("Server", 120);
        this.targetList.Columns.Add("Session Name", 150);
        this.targetList.Columns.Add("Session ID", 70);
        this.targetList.Columns.Add("Result", 200);
        this.targetList.Items.AddRange(items.ToArray());
        this.messageTextBox = new System.Windows.Forms.TextBox();
        this.messageTextBox.Dock = System.Windows.Forms.DockStyle.Top;
        this.messageTextBox.Multiline = true;
        this.messageTextBox.Height = 80;
        this.sendButton = new System.Windows.Forms.Button();
        this.sendButton.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.sendButton.Text = "Send";
        this.sendButton.Click += new System.EventHandler(this.SendButton_Click);
        this.ClientSize = new System.Drawing.Size(560, 320);
        this.Controls.Add(this.targetList);
        this.Controls.Add(this.messageTextBox);
        this.Controls.Add(this.sendButton);
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.Text = "Send Message";
    }

    private void SendButton_Click(object sender, EventArgs e)
    {
        string title = string.Format("Message from {0}", System.Environment.UserName);
        string message = this.messageTextBox.Text;
        foreach (ListViewItem item in this.targetList.Items)
        {
            IntPtr serverHandle = NativeMethods.WTSOpenServer(item.Text);
            try
            {
                int response;
                string result = "Sent";
                // Style 0, timeout 0 and bWait false return without waiting for a user's reply, so
                // response is never read.
                if (!NativeMethods.WTSSendMessage(serverHandle, int.Parse(item.SubItems[2].Text), title, title.Length, message, message.Length, 0, 0, out response, false))
                {
                    result = new System.ComponentModel.Win32Exception((int)NativeMethods.GetLastError()).Message;
                }
                // The first Send adds a Result cell to rows lacking one; later Sends overwrite
                // that cell at index 3.
                if (item.SubItems.Count < 4)
                {
                    item.SubItems.Add(result);
                }
                item.SubItems[3].Text = result;
            }
            finally
            {
                NativeMethods.WTSCloseServer(serverHandle);
            }
        }
    }
}
