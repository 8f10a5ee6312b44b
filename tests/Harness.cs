using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// Runs each test of MainFormTests on a fresh MainForm and a fresh copy of the stand-in data (start.sh sets them up),
// answering the modal dialogs that the program opens from a WinForms timer, as a user would.
internal static class Harness
{
    private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    private static readonly Queue<Action<Form>> answers = new Queue<Action<Form>>();
    /// <summary>
    /// Each dialog is handled once. Otherwise one still open at the next tick would be recorded
    /// again and take another answer.
    /// </summary>
    private static readonly HashSet<Form> seen = new HashSet<Form>();
    /// <summary>
    /// A WinForms timer ticks on the UI thread, also inside a modal dialog's loop. That lets
    /// dialogs be answered while ShowDialog blocks the test.
    /// </summary>
    private static readonly Timer timer = new Timer();

    // What each dialog said, as "caption: text" (a message box's text, or the rows of a list).
    internal static readonly List<string> Dialogs = new List<string>();

    internal static MainForm Form;

    internal static string Data
    {
        get
        {
            return Environment.GetEnvironmentVariable("RDS_DATA");
        }
    }

    [STAThread]
    private static int Main()
    {
        int passed = 0;
        int failed = 0;
        timer.Interval = 50;
        timer.Tick += new EventHandler(AnswerDialogs);
        timer.Start();
        // Kept so each test undoes the proxy that Rename installs.
        System.Net.IWebProxy proxy = System.Net.WebRequest.DefaultWebProxy;
        foreach (MethodInfo test in typeof(MainFormTests).GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            File.Copy(Environment.GetEnvironmentVariable("RDS_DATA_FILE"), Data, true);
            File.Delete(Data + ".messages");
            Environment.SetEnvironmentVariable("RDS_CREDENTIALS", null);
            // The list is static on MainForm, so it outlives each form.
            Get<List<LogonCredentials>>(typeof(MainForm), "credentials").Clear();
            System.Net.WebRequest.DefaultWebProxy = proxy;
            Dialogs.Clear();
            answers.Clear();
            try
            {
                test.Invoke(null, null);
                passed++;
                Console.WriteLine("ok   " + test.Name);
            }
            catch (TargetInvocationException error)
            {
                // Invoke wraps the test's exception. Any other failure stops the whole run.
                failed++;
                Console.WriteLine("FAIL " + test.Name + ": " + error.InnerException.Message);
            }
            if (Form != null && !Form.IsDisposed)
            {
                Form.Close();
            }
        }
        Console.WriteLine("{0} passed, {1} failed", passed, failed);
        return failed == 0 ? 0 : 1;
    }

    internal static MainForm Open()
    {
        Form = new MainForm();
        Form.Show();
        // Lets pending messages from showing the form run before the test goes on.
        Application.DoEvents();
        return Form;
    }

    internal static T Get<T>(object target, string name)
    {
        // A Type reads a static field; anything else reads an instance field.
        Type type = target as Type ?? target.GetType();
        return (T)type.GetField(name, All).GetValue(target is Type ? null : target);
    }

    internal static void Call(object target, string name, params object[] arguments)
    {
        target.GetType().GetMethod(name, All).Invoke(target, arguments);
    }

    internal static System.Configuration.ApplicationSettingsBase Settings()
    {
        return (System.Configuration.ApplicationSettingsBase)typeof(MainForm).Assembly.GetType("RDSSessionManager.Properties.Settings").GetProperty("Default").GetValue(null, null);
    }

    // The next dialogs that open get these answers, in order; any other dialog is closed and stays in Dialogs.
    internal static void Answer(params Action<Form>[] handlers)
    {
        foreach (Action<Form> handler in handlers)
        {
            answers.Enqueue(handler);
        }
    }

    internal static Action<Form> Reply(DialogResult result)
    {
        // Setting DialogResult closes a modal form.
        return dialog => dialog.DialogResult = result;
    }

    internal static void Click(string button)
    {
        Get<Button>(Form, button).PerformClick();
        Application.DoEvents();
    }

    // Names the emulated server with its domain (e.g. rds.contoso) and routes that name's WinRM to the stand-in.
    internal static void Rename(string server)
    {
        File.WriteAllText(Data, File.ReadAllText(Data).Replace("server\tlocalhost", "server\t" + server));
        // Every web request then goes through this proxy, which is how the renamed host is
        // reached.
        System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("127.0.0.1", 5985);
    }

    internal static void Query(string server)
    {
        Get<ComboBox>(Form, "serverComboBox").Text = server;
        Click("queryButton");
    }

    // Queries the server, selects the user's session and presses the action, answering its prompt Yes and its message OK.
    internal static void Confirm(string server, string user, string button)
    {
        Query(server);
        Select(user);
        Answer(Reply(DialogResult.Yes), Reply(DialogResult.OK));
        Click(button);
    }

    // Each session row as its sub-items joined by '|'.
    internal static string[] Rows(ListView list)
    {
        return list.Items.Cast<ListViewItem>().Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text))).ToArray();
    }

    internal static void Select(params string[] users)
    {
        foreach (ListViewItem item in Get<ListView>(Form, "sessionList").Items)
        {
            // Row text ends in "\ user", so a name never matches a longer one that ends in it.
            item.Selected = users.Any(user => item.Text.EndsWith("\\ " + user));
        }
        Application.DoEvents();
    }

    internal static void Check(bool condition, string what, params object[] values)
    {
        if (!condition)
        {
            throw new Exception(string.Format(what, values) + "; dialogs: " + string.Join(" / ", Dialogs));
        }
    }

    private static void AnswerDialogs(object sender, EventArgs e)
    {
        foreach (Form dialog in Application.OpenForms.Cast<Form>().ToList())
        {
            if (dialog is MainForm || !dialog.Visible || !seen.Add(dialog))
            {
                continue;
            }
            // A dialog without msgbox_text must hold a ListView, whose rows are recorded instead.
            FieldInfo text = dialog.GetType().GetField("msgbox_text", All);
            ListView list = dialog.Controls.OfType<ListView>().FirstOrDefault();
            Dialogs.Add(dialog.Text + ": " + (text != null ? text.GetValue(dialog) : string.Join(", ", Rows(list))));
            if (answers.Count > 0)
            {
                // Answers are used in the order the dialogs open.
                answers.Dequeue()(dialog);
            }
            else
            {
                dialog.Close();
            }
        }
    }
}
