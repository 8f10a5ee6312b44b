/*
 * Exercises MainForm end to end through Harness. Harness runs every public static method here in
 * turn, after restoring the data file, the proxy and the static credentials list, so each test may
 * rewrite the data freely. A test opens the form, drives its controls or private handlers by
 * reflection, and lets Harness record or answer each dialog that opens. It then checks rows,
 * dialog texts, settings or files. Private helpers such as RequireAccount are not picked up as
 * tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// The tests of what RDSSessionManager does, each run through MainForm as a user would, against the stand-ins.
internal static class MainFormTests
{
    public static void Start_ShowsIconImagesTooltipsAndSavedServers()
    {
        // Settings are written before the form opens, so the constructor reads these values.
        Harness.Settings()["RDPManager_server"] = "localhost";
        // The history is comma-separated with a trailing comma; the check below expects the empty
        // tail dropped and the saved default appended after alpha and beta.
        Harness.Settings()["RDPManager_history"] = "alpha,beta,";
        MainForm form = Harness.Open();
        ComboBox servers = Harness.Get<ComboBox>(form, "serverComboBox");
        // Only the presence of the icon and the two button images is checked, not their pixels.
        Harness.Check(form.Icon != null && Harness.Get<Button>(form, "defaultServerButton").Image != null && Harness.Get<Button>(form, "removeServerButton").Image != null, "icon or images missing");
        Harness.Check(Harness.Get<ToolTip>(form, "toolTip").GetToolTip(Harness.Get<Button>(form, "shadowButton")).StartsWith("To shadow an 'Active' session"), "Shadow tooltip not read from the resx");
        // Both the shown text and the exact item order are compared.
        Harness.Check(servers.Text == "localhost" && servers.Items.Cast<string>().SequenceEqual(new[] { "alpha", "beta", "localhost" }), "server box shows {0} of {1}", servers.Text, string.Join(",", servers.Items.Cast<string>()));
    }

    public static void History_DefaultAndRemovedServersLastTillNextStart()
    {
        // An empty default server means the second form's selected text can only come from the
        // Default button press below.
        Harness.Settings()["RDPManager_server"] = string.Empty;
        Harness.Settings()["RDPManager_history"] = "alpha,beta,";
        MainForm form = Harness.Open();
        ComboBox servers = Harness.Get<ComboBox>(form, "serverComboBox");
        // server9 is typed rather than picked, so it is not yet in the list when made the default.
        servers.Text = "server9";
        Harness.Click("defaultServerButton");
        // Removing alpha takes it out of the list that is saved.
        servers.SelectedItem = "alpha";
        Harness.Click("removeServerButton");
        form.Close();
        // Reload rereads the stored settings and discards in-memory values, so the second form
        // sees only what was persisted.
        Harness.Settings().Reload();
        servers = Harness.Get<ComboBox>(Harness.Open(), "serverComboBox");
        // The expected list is beta then server9: alpha is gone and the typed default was added.
        Harness.Check(servers.Text == "server9" && servers.Items.Cast<string>().SequenceEqual(new[] { "beta", "server9" }), "next start shows {0} of {1}", servers.Text, string.Join(",", servers.Items.Cast<string>()));
    }

    public static void Query_ListsTheServersUserSessions()
    {
        MainForm form = Harness.Open();
        Harness.Query("localhost");
        string[] rows = Harness.Rows(Harness.Get<ListView>(form, "sessionList"));
        // Rows are sub-items joined by '|'; rows[2] is alice's row, which must start with her
        // identity, server and Active details and end with '--' and session ID 2.
        Harness.Check(rows.Length == 3 && rows[2].StartsWith("CONTOSO \\ alice|localhost|ALICE-PC|Alice Martin|Accounting|Active|0 days, 0 hours 3 minutes") && rows[2].EndsWith("|--|2"), "rows: {0}", string.Join(" / ", rows));
        // rows[0] is carol, whose Disconnected row shows '--' where alice's shows an idle time.
        Harness.Check(rows[0].StartsWith("CONTOSO \\ carol|localhost|CAROL-PC|Carol Diaz|Support|Disconnected|--|"), "rows: {0}", string.Join(" / ", rows));
        // The summary text is compared as written, and no dialog may have opened.
        Harness.Check(Harness.Get<ToolStripStatusLabel>(form, "summaryLabel").Text.StartsWith("[  TOTAL FOUNDED ENTRIES  :  3 ]") && Harness.Dialogs.Count == 0, "status bar or dialogs wrong");
        Harness.Rename("rds.contoso");
        Harness.Query("rds.contoso");
        // The same three sessions must appear under the domain-qualified name without any dialog.
        Harness.Check(Harness.Rows(Harness.Get<ListView>(form, "sessionList")).Length == 3 && Harness.Dialogs.Count == 0, "a server named with its domain: {0}", string.Join(" / ", Harness.Dialogs));
    }

    public static void Query_UnknownServerIsNotAccessible()
    {
        Harness.Open();
        Harness.Query("nosuchserver");
        // Exactly two dialogs, in order: the query error, matched as a prefix with its spelling as
        // written, then the no-sessions notice.
        Harness.Check(Harness.Dialogs.Count == 2 && Harness.Dialogs[0].StartsWith("Query Error: Queried server does not exsits or not accessible nosuchserver") && Harness.Dialogs[1] == "No sessions found: No sessions found for server nosuchserver", "wrong dialogs");
    }

    public static void Query_ServerWithoutUserSessionsFindsNone()
    {
        // Keeps every non-session line but only those session lines whose fifth tab-separated
        // field is '-'.
        File.WriteAllLines(Harness.Data, File.ReadAllLines(Harness.Data).Where(line => !line.StartsWith("session\t") || line.Split('\t')[4] == "-").ToArray());
        Harness.Open();
        Harness.Query("localhost");
        Harness.Check(Harness.Dialogs.SequenceEqual(new[] { "No sessions found: No sessions found for server localhost" }), "wrong dialogs");
    }

    public static void Sort_HeaderClickSortsThenReverses()
    {
        MainForm form = Harness.Open();
        Harness.Query("localhost");
        ListView list = Harness.Get<ListView>(form, "sessionList");
        // The private column-click handler is invoked by reflection with column 3, the column
        // compared below.
        Harness.Call(form, "SessionList_ColumnClick", list, new ColumnClickEventArgs(3));
        string first = string.Join(",", list.Items.Cast<ListViewItem>().Select(item => item.SubItems[3].Text));
        Harness.Call(form, "SessionList_ColumnClick", list, new ColumnClickEventArgs(3));
        string second = string.Join(",", list.Items.Cast<ListViewItem>().Select(item => item.SubItems[3].Text));
        // The first click sorts ascending; a second click on the same column reverses it. For
        // example, Alice Martin, Bob Chen, Carol Diaz becomes Carol Diaz, Bob Chen, Alice Martin.
        Harness.Check(first == "Alice Martin,Bob Chen,Carol Diaz" && second == "Carol Diaz,Bob Chen,Alice Martin", "sorted {0} then {1}", first, second);
    }

    public static void Find_TypingSelectsTheFirstSessionStartingWithIt()
    {
        MainForm form = Harness.Open();
        Harness.Query("localhost");
        ListView list = Harness.Get<ListView>(form, "sessionList");
        // Key presses go to the private handler one at a time, with the selection read after each
        // one.
        Harness.Call(form, "SessionList_KeyPress", list, new KeyPressEventArgs('a'));
        string afterA = string.Join(",", list.SelectedItems.Cast<ListViewItem>().Select(item => item.Text));
        Harness.Call(form, "SessionList_KeyPress", list, new KeyPressEventArgs('l'));
        string afterL = string.Join(",", list.SelectedItems.Cast<ListViewItem>().Select(item => item.Text));
        // The expected selections are bob's row after 'a' and alice's row after 'l'.
        Harness.Check(afterA == "CONTOSO \\ bob" && afterL == "CONTOSO \\ alice", "selected {0} then {1}", afterA, afterL);
    }

    public static void Selection_EnablesTheActionsThatFit()
    {
        MainForm form = Harness.Open();
        Harness.Query("localhost");
        string[] buttons = { "shutdownButton", "disconnectButton", "dashboardButton", "sendMessageButton", "shadowButton" };
        // Lists the enabled buttons in the array's order, so the results compare as plain strings.
        Func<string> enabled = () => string.Join(",", buttons.Where(button => Harness.Get<Button>(form, button).Enabled));
        Harness.Select("alice");
        string one = enabled();
        Harness.Select("alice", "bob");
        string two = enabled();
        // With no names given, Select deselects every row.
        Harness.Select();
        // One session enables all five actions, two sessions enable only Send Message, and no
        // selection enables none.
        Harness.Check(one == string.Join(",", buttons) && two == "sendMessageButton" && enabled() == string.Empty, "enabled {0} / {1} / {2}", one, two, enabled());
    }

    public static void Shutdown_LogsTheSessionOff()
    {
        MainForm form = Harness.Open();
        // Confirm answers the prompt Yes and the result message OK, so those are the two recorded
        // dialogs.
        Harness.Confirm("localhost", "alice", "shutdownButton");
        Harness.Check(Harness.Dialogs.Count == 2 && Harness.Dialogs[1] == "Termination Done .: Target users CONTOSO \\ alice session in server localhost has been terminated successfully.", "wrong dialogs");
        // After logoff alice's row must be gone, leaving two of the three rows.
        Harness.Check(Harness.Rows(Harness.Get<ListView>(form, "sessionList")).Length == 2 && !Harness.Rows(Harness.Get<ListView>(form, "sessionList")).Any(row => row.Contains("alice")), "alice is still listed");
        Harness.Rename("rds.contoso");
        // Only the last dialog is checked here, since earlier ones remain in Dialogs.
        Harness.Confirm("rds.contoso", "bob", "shutdownButton");
        Harness.Check(Harness.Dialogs.Last() == "Termination Done .: Target users CONTOSO \\ bob session in server rds.contoso has been terminated successfully.", "a server named with its domain: {0}", Harness.Dialogs.Last());
    }

    public static void Disconnect_DisconnectsTheSessionAndWritesTheLog()
    {
        MainForm form = Harness.Open();
        Harness.Confirm("localhost", "bob", "disconnectButton");
        Harness.Check(Harness.Dialogs.Count == 2 && Harness.Dialogs[1] == "Termination Done.: Target user CONTOSO \\ bob session in server localhost has been disconnected successfully.", "wrong dialogs");
        // Unlike a logoff, a disconnect keeps bob listed, now with the Disconnected state.
        Harness.Check(Harness.Rows(Harness.Get<ListView>(form, "sessionList")).Any(row => row.StartsWith("CONTOSO \\ bob|") && row.Contains("|Disconnected|")), "bob is not Disconnected");
        // The sentence shown in the dialog must also be in the file named by MainForm's static
        // logFilePath.
        Harness.Check(File.ReadAllText(Harness.Get<string>(typeof(MainForm), "logFilePath")).Contains("Target user CONTOSO \\ bob session in server localhost has been disconnected successfully."), "no log line");
        Harness.Rename("rds.contoso");
        Harness.Confirm("rds.contoso", "alice", "disconnectButton");
        Harness.Check(Harness.Dialogs.Last() == "Termination Done.: Target user CONTOSO \\ alice session in server rds.contoso has been disconnected successfully.", "a server named with its domain: {0}", Harness.Dialogs.Last());
    }

    public static void Dashboard_ListsTheSessionsProcesses()
    {
        Harness.Open();
        Harness.Query("localhost");
        Harness.Select("alice");
        // OK closes the modal dashboard once Harness has recorded its caption and rows.
        Harness.Answer(Harness.Reply(DialogResult.OK));
        Harness.Click("dashboardButton");
        // The caption follows DashboardForm's title format, and only session 2's two processes may
        // appear, as name|ID.
        Harness.Check(Harness.Dialogs.SequenceEqual(new[] { "Dashboard of CONTOSO \\ alice session 2 in server localhost: explorer.exe|4120, outlook.exe|4388" }), "wrong dashboard");
    }

    public static void SendMessage_ReachesTheActiveSessionsOnly()
    {
        Harness.Open();
        Harness.Query("localhost");
        Harness.Select("alice", "bob", "carol");
        string[] results = null;
        // This answer runs while the modal Send Message dialog is open: it types, sends, copies
        // the result rows, then closes the dialog itself.
        Harness.Answer(dialog =>
        {
            Harness.Get<TextBox>(dialog, "messageTextBox").Text = "Restart at six";
            Harness.Get<Button>(dialog, "sendButton").PerformClick();
            results = Harness.Rows(Harness.Get<ListView>(dialog, "targetList"));
            dialog.Close();
        });
        Harness.Click("sendMessageButton");
        // Each delivered message is a line in the data file's .messages sibling, starting with the
        // session ID and ending with a tab and the text.
        string[] messages = File.ReadAllLines(Harness.Data + ".messages");
        // Three sessions were selected, but the dialog lists only two, both marked Sent.
        Harness.Check(results.Length == 2 && results.All(row => row.EndsWith("|Sent")), "results: {0}", string.Join(" / ", results));
        // The two lines must be for sessions 2 and 3 and carry the typed text.
        Harness.Check(messages.Length == 2 && messages.All(line => line.EndsWith("\tRestart at six")) && messages.Any(line => line.StartsWith("2\t")) && messages.Any(line => line.StartsWith("3\t")), "messages: {0}", string.Join(" / ", messages));
        // With only the Disconnected carol selected, pressing Send Message must end in the error
        // dialog instead.
        Harness.Select("carol");
        Harness.Click("sendMessageButton");
        Harness.Check(Harness.Dialogs.Last() == "Error: Please select one and more sessions", "no warning");
    }

    public static void Shadow_AsksForAnActiveSessionAndRefusesAnyOther()
    {
        Harness.Open();
        Harness.Query("localhost");
        Harness.Select("carol");
        // carol is Disconnected, so this press gets the error dialog with no prompt.
        Harness.Click("shadowButton");
        Harness.Select("alice");
        // No declines the shadow prompt for alice's Active session.
        Harness.Answer(Harness.Reply(DialogResult.No));
        Harness.Click("shadowButton");
        // The error text ends with a space and is compared exactly, as is the prompt.
        Harness.Check(Harness.Dialogs.SequenceEqual(new[] { "Error: The user CONTOSO \\ carol in server localhost is in Disconnected ", "Shadow ?: Are you sure you want to 'SHADOW' CONTOSO \\ alice session in server localhost ?" }), "wrong dialogs");
    }

    public static void Credentials_PromptedOnceThenKeptForTheServer()
    {
        // The account line is changed before the form opens, so every query in this test needs
        // credentials.
        RequireAccount();
        // The RDS_CREDENTIALS variable supplies the user name and password that the credential
        // prompt is answered with.
        Environment.SetEnvironmentVariable("RDS_CREDENTIALS", "CONTOSO\\admin:Secret1");
        MainForm form = Harness.Open();
        Harness.Query("localhost");
        int first = Harness.Get<ListView>(form, "sessionList").Items.Count;
        // This is the static list itself, not a copy, so later additions and removals show in kept
        // without fetching it again.
        System.Collections.Generic.List<LogonCredentials> kept = Harness.Get<System.Collections.Generic.List<LogonCredentials>>(typeof(MainForm), "credentials");
        // with no answer left, a second prompt would be cancelled
        Environment.SetEnvironmentVariable("RDS_CREDENTIALS", null);
        Harness.Query("localhost");
        Harness.Check(first == 3 && Harness.Get<ListView>(form, "sessionList").Items.Count == 3 && Harness.Dialogs.Count == 0, "listed {0} then {1}", first, Harness.Get<ListView>(form, "sessionList").Items.Count);
        // One entry for localhost: the user keeps its domain prefix, and the domain is also stored
        // separately.
        Harness.Check(kept.Count == 1 && kept[0].ServerName == "localhost" && kept[0].UserName == "CONTOSO\\admin" && kept[0].Domain == "CONTOSO", "credentials not kept");
        // kept for the domain, they serve a server named with it; refused later under the name in other letters, they are dropped
        Harness.Rename("rds.contoso");
        Harness.Query("rds.contoso");
        int named = Harness.Get<ListView>(form, "sessionList").Items.Count;
        // Replacing Secret1 with Secret2 in the data file makes the kept password wrong from now
        // on.
        File.WriteAllText(Harness.Data, File.ReadAllText(Harness.Data).Replace("Secret1", "Secret2"));
        Harness.Query("LOCALHOST");
        // The LOCALHOST query reaches the error dialog, and kept.Count falls from 1 to 0.
        Harness.Check(named == 3 && kept.Count == 0 && Harness.Dialogs[0].StartsWith("Query Error: Queried server does not exsits or not accessible LOCALHOST"), "listed {0}, kept {1}, dialogs {2}", named, kept.Count, string.Join(" / ", Harness.Dialogs));
    }

    public static void Credentials_RefusedAreDropped()
    {
        RequireAccount();
        // The offered password does not match the account's Secret1.
        Environment.SetEnvironmentVariable("RDS_CREDENTIALS", "CONTOSO\\admin:wrong");
        Harness.Open();
        Harness.Query("localhost");
        // The refused query yields the error followed by one more dialog, two in all.
        Harness.Check(Harness.Dialogs.Count == 2 && Harness.Dialogs[0].StartsWith("Query Error: Queried server does not exsits or not accessible localhost"), "wrong dialogs");
        Harness.Check(Harness.Get<System.Collections.Generic.List<LogonCredentials>>(typeof(MainForm), "credentials").Count == 0, "the refused credential is kept");
    }

    private static void RequireAccount()
    {
        // Replaces the data file's 'account\t-' entry with CONTOSO\admin:Secret1, the account the
        // credential tests log on with.
        File.WriteAllText(Harness.Data, File.ReadAllText(Harness.Data).Replace("account\t-", "account\tCONTOSO\\admin:Secret1"));
    }
}
