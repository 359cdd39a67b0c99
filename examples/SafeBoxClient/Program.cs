/*
 * Drives a FileSynchronizer from the command line. It requires exactly four arguments, registers
 * itself as the event listener, logs in, adds the local folder under the remote name, and starts a
 * sync. It then waits on workEnded, which OnWorkingNowChanged sets whenever work stops, and
 * re-arms it after each stop. Work counts as done once no further stop arrives within three
 * seconds and the reported percent is 100, or once one minute has passed. Finally it prints the
 * remote folders and the quota, then logs out. Every other handler only prints its arguments.
 */
using System;
using System.Threading;
using SafeBox;

/// <summary>
/// Does the COM client's part: creates the FileSynchronizer, listens to its events, logs in, adds
/// a folder, syncs it, and prints the remote folders and the quota.
/// Arguments: user name, password, local folder, remote name.
/// </summary>
class SafeBoxClient : ISafeBoxEvents
{
    /// <summary>
    /// Manual reset, so a stop signalled while Main is not waiting stays set until Main resets it,
    /// and the next WaitOne still sees it.
    /// </summary>
    readonly ManualResetEvent workEnded = new ManualResetEvent(false);

    static int Main(string[] args)
    {
        if (args.Length != 4)
        {
            Console.WriteLine("usage: SafeBoxClient.exe <user name> <password> <local folder> <remote name>");
            // Exit codes: 2 for wrong usage, 1 for a refused login, 0 otherwise.
            return 2;
        }
        FileSynchronizer safeBox = new FileSynchronizer();
        SafeBoxClient client = new SafeBoxClient();
        // Registered before Login so that events raised by the calls below reach this client.
        safeBox.AddEventListener(client);

        bool loggedIn;
        // Login returns SB_ERROR_SUCCESS even when the credentials are refused, so loggedIn is the
        // real outcome.
        Console.WriteLine("Login: " + safeBox.Login(args[0], args[1], out loggedIn) + ", logged in: " + loggedIn);
        if (!loggedIn)
        {
            return 1;
        }
        Console.WriteLine("AddFolderToSynchList: " + safeBox.AddFolderToSynchList(args[2], args[3]));
        Console.WriteLine("SynchNow: " + safeBox.SynchNow());

        // Work ends when every started action has ended and no new one starts for three seconds.
        DateTime deadline = DateTime.Now.AddMinutes(1);
        // Each pass waits for a stop for the time left until the deadline. A timeout, or reaching
        // the deadline, ends the loop.
        while (DateTime.Now < deadline && client.workEnded.WaitOne(deadline - DateTime.Now))
        {
            client.workEnded.Reset();
            // Example: a stop arrives at 10 s. If no other stop follows by 13 s and the percent is
            // 100, the loop ends. If another stop arrives at 12 s, this wait returns true, and the
            // loop head finds the event still set, resets it and waits three seconds again.
            if (!client.workEnded.WaitOne(3000) && safeBox.GetWorkPercent(out long percent) == SAFEBOX_ERROR.SB_ERROR_SUCCESS && percent == 100)
            {
                break;
            }
        }

        string[] folders = null;
        int count = 0;
        // Fills folders with the distinct top-level names of the stored objects.
        safeBox.ListAllRemoteFolders(ref folders, ref count);
        Console.WriteLine("Remote folders: " + string.Join(", ", folders));
        long quota = 0, used = 0;
        // The quota and used bytes come back through the ref arguments. Both stay 0 when not
        // logged in.
        safeBox.GetProperties(ref quota, ref used);
        Console.WriteLine("Quota: " + used + " of " + quota + " bytes used");
        Console.WriteLine("Logout: " + safeBox.Logout());
        return 0;
    }

    public void TestEvent() { Console.WriteLine("TestEvent"); }
    public void OnFolderAdded(string localName, string remoteName) { Console.WriteLine("OnFolderAdded " + localName + " " + remoteName); }
    public void OnFolderRemoved(string localName) { Console.WriteLine("OnFolderRemoved " + localName); }
    public void OnWorkPercentChanged(int percent) { Console.WriteLine("OnWorkPercentChanged " + percent); }
    public void OnCurrentActionChanged(string name, CURRENT_ACTION_TYPE type, CURRENT_ACTION_STAGE stage) { Console.WriteLine("OnCurrentActionChanged " + type + " " + stage + " " + name); }
    /// <summary>
    /// The only handler with an effect beyond printing: working == false marks the end of a batch
    /// and releases Main's wait.
    /// </summary>
    public void OnWorkingNowChanged(bool working, string[] failedSynchronizations)
    {
        Console.WriteLine("OnWorkingNowChanged " + working + " failed: " + string.Join(", ", failedSynchronizations));
        if (!working)
        {
            workEnded.Set();
        }
    }
    public void OnLog(string line) { Console.WriteLine("OnLog " + line); }
    public void OnUpdateQuotas(long used, long total) { Console.WriteLine("OnUpdateQuotas " + used + " of " + total); }
    public void OnRestoredPreviousVersionComplete(string fullPath, SAFEBOX_ERROR result) { Console.WriteLine("OnRestoredPreviousVersionComplete " + fullPath + " " + result); }
    public void OnCopiedPreviousVersionToComplete(string restoredFromPath, string restoredToPath, DateTime restoredFrom, DateTime restoredTo, SAFEBOX_ERROR result) { Console.WriteLine("OnCopiedPreviousVersionToComplete " + restoredFromPath + " " + restoredToPath + " " + result); }
    public void OnBroughtDeletedFilesComplete(string path, SAFEBOX_ERROR result) { Console.WriteLine("OnBroughtDeletedFilesComplete " + path + " " + result); }
    public void OnAddFolderComplete(string local, string remote, SAFEBOX_ERROR result) { Console.WriteLine("OnAddFolderComplete " + local + " " + remote + " " + result); }
    public void OnRootFolderRenamed(string path, string oldPath) { Console.WriteLine("OnRootFolderRenamed " + oldPath + " " + path); }
    public void OnNotEnoughSpace(string guiltyFile) { Console.WriteLine("OnNotEnoughSpace " + guiltyFile); }
    /// <summary>
    /// Leaves anwser and suggestion as the caller passed them.
    /// </summary>
    public void OnAskUserAboutRemoteFolder(string local, string remote, ref bool anwser, ref string suggestion) { Console.WriteLine("OnAskUserAboutRemoteFolder " + local + " " + remote); }
    public void OnFolderEdited(string localPathBeforeEdit, string localPathAfterEdit, string remotePathAfterEdit) { Console.WriteLine("OnFolderEdited " + localPathBeforeEdit + " " + localPathAfterEdit + " " + remotePathAfterEdit); }
}
