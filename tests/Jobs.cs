using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// One test a job of RDSSessionManager, run through MainForm as a user would, against the stand-ins.
internal static class Jobs
{
    public static void Start_ShowsIconImagesTooltipsAndSavedServers()
    {
        Harness.Settings()["RDPManager_server"] = "localhost";
        Harness.Settings()["RDPManager_history"] = "alpha,beta,";
        MainForm form = Harness.Open();
        ComboBox servers = Harness.Get<ComboBox>(form, "serverComboBox");
        Harness.Check(form.Icon != null && Harness.Get<Button>(form, "defaultServerButton").Image != null && Harness.Get<Button>(form, "removeServerButton").Image != null, "icon or images missing");
        Harness.Check(Harness.Get<ToolTip>(form, "toolTip").GetToolTip(Harness.Get<Button>(form, "shadowButton")).StartsWith("To shadow an 'Active' session"), "Shadow tooltip not read from the resx");
        Harness.Check(servers.Text == "localhost" && servers.Items.Cast<string>().SequenceEqual(new[] { "alpha", "beta", "localhost" }), "server box shows {0} of {1}", servers.Text, string.Join(",", servers.Items.Cast<string>()));
    }

    public static void History_DefaultAndRemovedServersLastTillNextStart()
    {
        Harness.Settings()["RDPManager_server"] = string.Empty;
        Harness.Settings()["RDPManager_history"] = "alpha,beta,";
        MainForm form = Harness.Open();
        ComboBox servers = Harness.Get<ComboBox>(form, "serverComboBox");
        servers.Text = "server9";
        Harness.Click("defaultServerButton");
        servers.SelectedItem = "alpha";
        Harness.Click("removeServerButton");
        form.Close();
        Harness.Settings().Reload();
        servers = Harness.Get<ComboBox>(Harness.Open(), "serverComboBox");
        Harness.Check(servers.Text == "server9" && servers.Items.Cast<string>().SequenceEqual(new[] { "beta", "server9" }), "next start shows {0} of {1}", servers.Text, string.Join(",", servers.Items.Cast<string>()));
    }

    public static void Query_ListsTheServersUserSessions()
    {
        MainForm form = Harness.Open();
        Harness.Query("localhost");
        string[] rows = Harness.Rows(Harness.Get<ListView>(form, "sessionList"));
        Console.WriteLine(string.Join("\n", rows));
        Console.WriteLine(Harness.Get<ToolStripStatusLabel>(form, "summaryLabel").Text);
        Harness.Check(rows.Length == 3, "{0} rows", rows.Length);
    }
}
