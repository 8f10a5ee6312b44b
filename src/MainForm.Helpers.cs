// The members of MainForm's nested helpers.
public sealed partial class MainForm
{
    private sealed partial class ListItemBuilder
    {
        public void AddItem()
        {
            this.Owner.sessionList.Items.Add(this.Item);
        }
    }

    private sealed partial class ScanState
    {
        /// <summary>
        /// Queries the owner's current server, then adds name to Results on success or queues the
        /// exception in Errors, so an exception never leaves this method.
        /// </summary>
        public void ScanServer(string name)
        {
            ScanItem item = new ScanItem();
            item.Parent = this;
            item.Name = name;
            try
            {
                this.Owner.QuerySessions(this.Owner.currentServer, true);
                // The lock serializes additions to Results from scans running at the same time.
                lock (this.Results)
                {
                    this.Results.Add(item.Name);
                }
            }
            catch (System.Exception error)
            {
                this.Errors.Enqueue(error);
            }
            // BeginInvoke hands PerformStep to the form's thread without waiting, and it runs
            // after both success and failure, so the bar steps once per scan.
            this.Owner.BeginInvoke(new System.Action(() => item.Parent.Owner.progressBar.PerformStep()));
        }
    }

    private sealed partial class WmiQueryState
    {
        public void ScanProcess(System.Management.ManagementObject process)
        {
            WmiItem item = new WmiItem();
            item.Parent = this;
            item.Name = process["Name"].ToString();
            try
            {
                bool firstSeen;
                lock (this.Names)
                {
                    // The test and the add happen under one lock, so of two processes with the
                    // same name only the first one queries.
                    firstSeen = !this.Names.Contains(item.Name);
                    if (firstSeen)
                    {
                        this.Names.Add(item.Name);
                    }
                }
                if (firstSeen)
                {
                    this.Owner.QuerySessions(this.Owner.currentServer, true);
                }
            }
            catch (System.Exception error)
            {
                this.Errors.Enqueue(error);
            }
            // Steps the bar for every process, including repeated names and failed queries.
            this.Owner.BeginInvoke(new System.Action(() => item.Parent.Owner.progressBar.PerformStep()));
        }
    }
}
