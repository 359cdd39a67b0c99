/*
 * Runs FileSynchronizer end to end against the file-backed storage server. The constructor points
 * the settings, data and server folders at a temporary root through environment variables, and it
 * seeds a docs folder with a.txt. Each FileSynchronizer registers a Listener, which turns every
 * event into a string. Tests then check for those strings or wait on them while sync work runs in
 * the background. Dispose logs out each instance that is still logged in and removes the root. The
 * settings folder is shared by the whole run, and its settings.xml is deleted before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using SafeBox;
using Xunit;

public class FileSynchronizerTests : IDisposable
{
    // Mono keeps the credentials' key container under the settings folder and remembers where,
    // so that folder stays the same for the whole run.
    static readonly string config = Path.Combine(Path.GetTempPath(), "sbconfig-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root with its own
    /// client data, server objects and docs folder.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "sbclient-" + Guid.NewGuid().ToString("N"));
    readonly string folder;
    readonly Listener events = new Listener();
    /// <summary>
    /// Every instance made through Start is kept here so that Dispose can log it out.
    /// </summary>
    readonly List<FileSynchronizer> started = new List<FileSynchronizer>();

    public FileSynchronizerTests()
    {
        // On Mono, the ApplicationData and LocalApplicationData folders follow XDG_CONFIG_HOME and
        // XDG_DATA_HOME, so settings and local data land in the test's folders.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("SAFEBOX_SERVER_DIR", Path.Combine(root, "server"));
        // Environment variables outlive a test, and AnUploadPastTheQuotaIsReported sets a
        // 1000-byte quota, so clearing it here brings back the server's default 2 GiB.
        Environment.SetEnvironmentVariable("SAFEBOX_SERVER_QUOTA", null);
        // The shared settings file would otherwise carry a saved login and folder list from the
        // previous test into this one.
        File.Delete(Path.Combine(config, "SafeBox", "settings.xml"));
        folder = Path.Combine(root, "docs");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "a.txt"), "version one");
    }

    public void Dispose()
    {
        // Only instances still logged in are logged out, because Logout on a logged-out one
        // returns SB_ERROR_NOT_LOGGED_IN, as the first test shows.
        foreach (FileSynchronizer safeBox in started)
            if (safeBox.IsLoggedIn())
                safeBox.Logout();
        Directory.Delete(root, true);
    }

    class Listener : ISafeBoxEvents
    {
        public readonly List<string> lines = new List<string>();
        /// <summary>
        /// Defaults to -1; a test can swap in GetShellObjectStatus so that each action event also
        /// records the file's status at that moment.
        /// </summary>
        public Func<string, int> status = name => -1;

        void Add(string line) { lock (lines) lines.Add(line); }
        public bool Has(string line) { lock (lines) return lines.Contains(line); }
        public void TestEvent() { Add("TestEvent"); }
        public void OnFolderAdded(string localName, string remoteName) { Add("OnFolderAdded " + localName + " " + remoteName); }
        public void OnFolderRemoved(string localName) { }
        public void OnWorkPercentChanged(int percent) { Add("OnWorkPercentChanged " + percent); }
        /// <summary>
        /// The line reads "TYPE STAGE name status", for example "UPLOAD START /tmp/.../a.txt -1".
        /// </summary>
        public void OnCurrentActionChanged(string name, CURRENT_ACTION_TYPE type, CURRENT_ACTION_STAGE stage) { Add(type + " " + stage + " " + name + " " + status(name)); }
        /// <summary>
        /// An empty failed list leaves a trailing space, as in "OnWorkingNowChanged False ", and
        /// the tests match that exact text.
        /// </summary>
        public void OnWorkingNowChanged(bool working, string[] failed) { Add("OnWorkingNowChanged " + working + " " + string.Join("|", failed)); }
        public void OnLog(string line) { }
        /// <summary>
        /// Only whether used is positive is recorded, because the exact byte count depends on what
        /// has been stored.
        /// </summary>
        public void OnUpdateQuotas(long used, long total) { Add("OnUpdateQuotas " + (used > 0) + " " + total); }
        public void OnRestoredPreviousVersionComplete(string fullPath, SAFEBOX_ERROR result) { Add("OnRestoredPreviousVersionComplete " + fullPath + " " + result); }
        public void OnCopiedPreviousVersionToComplete(string fromPath, string toPath, DateTime from, DateTime to, SAFEBOX_ERROR result) { Add("OnCopiedPreviousVersionToComplete " + toPath + " " + from.Year + " " + result); }
        public void OnBroughtDeletedFilesComplete(string path, SAFEBOX_ERROR result) { }
        public void OnAddFolderComplete(string local, string remote, SAFEBOX_ERROR result) { Add("OnAddFolderComplete " + local + " " + remote + " " + result); }
        public void OnRootFolderRenamed(string path, string oldPath) { }
        public void OnNotEnoughSpace(string guiltyFile) { Add("OnNotEnoughSpace " + guiltyFile); }
        public void OnAskUserAboutRemoteFolder(string local, string remote, ref bool anwser, ref string suggestion) { }
        public void OnFolderEdited(string before, string after, string remoteAfter) { Add("OnFolderEdited " + before + " " + after + " " + remoteAfter); }
    }

    /// <summary>
    /// A new FileSynchronizer reads the shared settings file, so an instance started after another
    /// one's Shutdown begins logged in.
    /// </summary>
    FileSynchronizer Start()
    {
        FileSynchronizer safeBox = new FileSynchronizer();
        safeBox.AddEventListener(events);
        started.Add(safeBox);
        return safeBox;
    }

    /// <summary>
    /// The stub server accepts an unknown username and records its password, so the first
    /// "alice"/"pw" login creates the account and later ones must use "pw".
    /// </summary>
    FileSynchronizer LoggedIn()
    {
        FileSynchronizer safeBox = Start();
        bool loggedIn;
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, safeBox.Login("alice", "pw", out loggedIn));
        Assert.True(loggedIn);
        return safeBox;
    }

    /// <summary>
    /// Returns a string so that WaitFor conditions can compare it, for example against "2
    /// version(s)".
    /// </summary>
    static string Versions(FileSynchronizer safeBox, string name)
    {
        string[] ids = null, times = null;
        safeBox.GetPreviousVersions(name, ref times, ref ids);
        return times.Length + " version(s)";
    }

    [Fact]
    public void LoginRefusalShutdownLogoutAndTheLastUserLoggedInAtStart()
    {
        FileSynchronizer first = LoggedIn();
        bool loggedIn;
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, first.IsLoggedIn(out loggedIn));
        Assert.True(loggedIn);

        first.Shutdown();
        Assert.False(((ISafeBoxShell)first).IsLoggedIn());
        // The stored credentials hold no digest of the password, and those saved with one still load.
        byte[] credentials = Convert.FromBase64String(Utils.GetCredentials(Path.Combine(config, "SafeBox", "settings.xml")));
        byte[] passwordDigest = MD5.Create().ComputeHash(Encoding.Unicode.GetBytes("pw"));
        Assert.NotEqual(passwordDigest, credentials.Skip(128));
        // BlockCopy writes bytes 128 to 143, so the decoded credentials must be at least 144 bytes
        // long or it throws.
        Buffer.BlockCopy(passwordDigest, 0, credentials, 128, 16);
        Assert.Equal("pw", Utils.GetPasswordFromBase64Credentials(Convert.ToBase64String(credentials)));

        FileSynchronizer second = Start();
        Assert.True(second.IsLoggedIn());
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, second.Logout());
        Assert.False(second.IsLoggedIn());

        FileSynchronizer third = Start();
        Assert.False(third.IsLoggedIn());
        // A wrong password still returns SB_ERROR_SUCCESS; the refusal shows only through the out
        // flag.
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, third.Login("alice", "wrong", out loggedIn));
        Assert.False(loggedIn);
        Assert.False(third.IsLoggedIn());
        Assert.Equal(string.Empty, third.USERNAME);
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_NOT_LOGGED_IN, third.Logout());
    }

    [Fact]
    public void AddFolderChecksComeInOrder()
    {
        FileSynchronizer safeBox = Start();
        // The login check comes before any check of the folder names.
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_NOT_LOGGED_IN, safeBox.AddFolderToSynchList(folder, "docs"));
        safeBox = LoggedIn();
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_LOCAL_FOLDER_IS_EXCLUDED, safeBox.AddFolderToSynchList("/", "docs"));
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_LOCAL_FOLDER_IS_NOT_ROOTED, safeBox.AddFolderToSynchList("docs", "docs"));
        // A backslash in the local path is rejected as an invalid name.
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_LOCAL_FOLDER_NAME_INVALID, safeBox.AddFolderToSynchList(folder + "\\x", "docs"));
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_REMOTE_FOLDER_NAME_INVALID, safeBox.AddFolderToSynchList(folder, ""));
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_REMOTE_FOLDER_NAME_INVALID, safeBox.AddFolderToSynchList(folder, "a/b"));
        // The folder cannot be created under /proc, which gives SB_ERROR_ACCESS_DENIED.
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_ACCESS_DENIED, safeBox.AddFolderToSynchList("/proc/none/docs", "docs"));
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, safeBox.AddFolderToSynchList(folder, "docs"));
        // The upper-cased path counts as the folder already added, so local paths are compared
        // without regard to case.
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_LOCAL_FOLDER_ALREADY_SYNCHRONIZED, safeBox.AddFolderToSynchList(folder.ToUpper(), "other"));

        Assert.True(events.Has("OnFolderAdded " + folder + " docs"));
        Assert.True(events.Has("OnAddFolderComplete " + folder + " docs SB_ERROR_SUCCESS"));
        // A rejected add still raises OnAddFolderComplete, carrying its error code.
        Assert.True(events.Has("OnAddFolderComplete docs docs SB_ERROR_LOCAL_FOLDER_IS_NOT_ROOTED"));
    }

    [Fact]
    public void AutosyncOffSurvivesARestartAndSynchNowSyncsWhatItLeftOut()
    {
        FileSynchronizer first = LoggedIn();
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, first.SetAutosync(false));
        first.AddFolderToSynchList(folder, "docs");
        first.Shutdown();

        FileSynchronizer safeBox = Start();
        bool autosync = true;
        safeBox.GetAutosync(ref autosync);
        Assert.False(autosync);
        Assert.Equal(folder, safeBox.folderMappings[0].local);
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, safeBox.SynchNow());

        string file = Path.Combine(folder, "a.txt");
        StorageSynchronizerTests.WaitFor(() => events.Has("OnWorkingNowChanged False "));
        Assert.True(events.Has("OnWorkingNowChanged True "));
        // The status is -1 because the listener still uses its default status function.
        Assert.True(events.Has("UPLOAD START " + file + " -1"));
        Assert.True(events.Has("UPLOAD END_SUCCESS " + file + " -1"));
        Assert.True(events.Has("OnWorkPercentChanged 100"));
        // 2147483648 is 2 * 1024 * 1024 * 1024, the stub's default quota, which applies because
        // the constructor cleared SAFEBOX_SERVER_QUOTA.
        Assert.True(events.Has("OnUpdateQuotas True 2147483648"));
        string[] remoteFolders = null;
        int count = 0;
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, safeBox.ListAllRemoteFolders(ref remoteFolders, ref count));
        Assert.Equal(new[] { "docs" }, remoteFolders);
        long quota = 0, used = 0, percent;
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, safeBox.GetProperties(ref quota, ref used));
        Assert.True(used > 0);
        safeBox.GetWorkPercent(out percent);
        Assert.Equal(100, percent);
    }

    [Fact]
    public void EditFolderMovesTheMappingToTheNewFolders()
    {
        FileSynchronizer safeBox = LoggedIn();
        safeBox.AddFolderToSynchList(folder, "docs");
        StorageSynchronizerTests.WaitFor(() => Versions(safeBox, Path.Combine(folder, "a.txt")) == "1 version(s)");
        string moved = Path.Combine(root, "moved");
        Directory.CreateDirectory(moved);
        File.WriteAllText(Path.Combine(moved, "b.txt"), "b");

        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, safeBox.EditFolder(folder, moved, "archive"));

        Assert.True(events.Has("OnFolderEdited " + folder + " " + moved + " archive"));
        // After the edit, files in the new folder are uploaded too, so b.txt gets a version.
        StorageSynchronizerTests.WaitFor(() => Versions(safeBox, Path.Combine(moved, "b.txt")) == "1 version(s)");
        Assert.Equal("archive", safeBox.folderMappings[0].remote);
        // The old folder is no longer mapped, so repeating the same edit gives
        // SB_ERROR_LOCAL_FOLDER_NAME_INVALID.
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_LOCAL_FOLDER_NAME_INVALID, safeBox.EditFolder(folder, moved, "archive"));
    }

    [Fact]
    public void ShellJobsWorkOnPreviousVersionsAndDeletes()
    {
        FileSynchronizer safeBox = LoggedIn();
        safeBox.AddFolderToSynchList(folder, "docs");
        string file = Path.Combine(folder, "a.txt");
        StorageSynchronizerTests.WaitFor(() => Versions(safeBox, file) == "1 version(s)");
        File.WriteAllText(file, "version two");
        // An upload stores its version before its action ends, so the test waits for status 1 too.
        StorageSynchronizerTests.WaitFor(() => Versions(safeBox, file) == "2 version(s)" && safeBox.GetShellObjectStatus(file) == 1);
        // A path outside every synchronized folder has status 0.
        Assert.Equal(0, safeBox.GetShellObjectStatus(Path.Combine(root, "elsewhere.txt")));

        string[] times = null, ids = null;
        safeBox.GetPreviousVersions(file, ref times, ref ids);
        // The order of the returned times is not assumed, so the id paired with the earlier time
        // is picked.
        string oldest = DateTime.Parse(times[0]) < DateTime.Parse(times[1]) ? ids[0] : ids[1];
        string copy = Path.Combine(root, "copy.txt");
        // The listener records the year of the from time, which is times[0], so the expected event
        // line uses that year.
        safeBox.CopyPreviousVersionTo(file, copy, times[0], times[1], oldest);
        Assert.Equal("version one", File.ReadAllText(copy));
        Assert.True(events.Has("OnCopiedPreviousVersionToComplete " + copy + " " + DateTime.Parse(times[0]).Year + " SB_ERROR_SUCCESS"));

        // From here on, each action event also records the file's status, so a restore reads 2 at
        // START and 1 at END_SUCCESS.
        events.status = safeBox.GetShellObjectStatus;
        safeBox.RestorePreviousVersion(file, oldest);
        Assert.Equal("version one", File.ReadAllText(file));
        Assert.True(events.Has("RESTORE_PREV_VERSION START " + file + " 2"));
        Assert.True(events.Has("RESTORE_PREV_VERSION END_SUCCESS " + file + " 1"));
        Assert.True(events.Has("OnRestoredPreviousVersionComplete " + file + " SB_ERROR_SUCCESS"));
        // The restore rewrites the local file, which is then uploaded as a third version.
        StorageSynchronizerTests.WaitFor(() => Versions(safeBox, file) == "3 version(s)" && safeBox.GetShellObjectStatus(file) == 1);

        // The paths are separated by "|". The copy lies outside the synchronized folder, so it
        // stays on disk, while a.txt is deleted and keeps its three versions.
        safeBox.DeleteFromSafeBox(file + "|" + copy);
        Assert.False(File.Exists(file));
        Assert.True(File.Exists(copy));
        Assert.Equal("3 version(s)", Versions(safeBox, file));
        // A separate storage session checks the server side, where the remote name is relative to
        // the user.
        using (SafeBoxStorage storage = new SafeBoxStorage())
        {
            storage.Login("alice", "pw", null);
            Assert.Equal("docs/a.txt", storage.ListDeleted("docs/")[0].name);
        }
    }

    [Fact]
    public void AnUploadPastTheQuotaIsReported()
    {
        // With a 1000-byte quota and a.txt removed, the 5000-byte big.txt is the only file. The
        // stub's PutObject throws NotEnoughSpaceException for it.
        Environment.SetEnvironmentVariable("SAFEBOX_SERVER_QUOTA", "1000");
        string file = Path.Combine(folder, "big.txt");
        File.Delete(Path.Combine(folder, "a.txt"));
        byte[] content = new byte[5000];
        new Random(1).NextBytes(content);
        File.WriteAllBytes(file, content);
        FileSynchronizer safeBox = LoggedIn();
        safeBox.AddFolderToSynchList(folder, "docs");

        // OnNotEnoughSpace gives the remote name, while the failed list in OnWorkingNowChanged
        // gives the local path.
        StorageSynchronizerTests.WaitFor(() => events.Has("OnNotEnoughSpace docs/big.txt") && events.Has("OnWorkingNowChanged False " + file));
        Assert.True(events.Has("REPORT_NOT_ENOUGH_SPACE UNKNOWN docs/big.txt -1"));
    }

    [Fact]
    public void SmallCallsAndTheManagerInterface()
    {
        FileSynchronizer safeBox = Start();
        // OnNewMyAccountKeySet needs a login first; it returns SUCCESS only on the logged-in
        // instance below.
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_NOT_LOGGED_IN, safeBox.OnNewMyAccountKeySet());
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, safeBox.TestFunction("x"));
        Assert.True(events.Has("TestEvent"));
        safeBox.RemoveEventListener(events);
        // Clearing the lines makes the next check see only events raised after the listener was
        // removed.
        events.lines.Clear();
        safeBox.TestFunction("x");
        Assert.False(events.Has("TestEvent"));

        ISafeBox gui = null;
        ISafeBoxShell shell = null;
        string name = null, installDir = null, iconPrefix = null;
        ISafeBoxManager manager = safeBox;
        manager.GetSafeBoxGUIInterface(ref gui);
        manager.GetSafeBoxShellInterface(ref shell);
        manager.GetProductName(ref name);
        // One FileSynchronizer object serves as the manager, GUI and shell interfaces.
        Assert.Same(safeBox, gui);
        Assert.Same(safeBox, shell);
        Assert.Equal("SafeBox", name);
        // Both the install directory and the icon path prefix are read from this registry value,
        // as the asserts below show.
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IxroTix\SafeBox", "Directory", root);
        try
        {
            manager.GetInstallDir(ref installDir);
            shell.GetIconPathPrefix(ref iconPrefix);
        }
        finally
        {
            // The key is removed even when a read throws, so no later test sees it.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\IxroTix");
        }
        Assert.Equal(root, installDir);
        Assert.Equal(root, iconPrefix);

        safeBox = LoggedIn();
        Assert.Equal(SAFEBOX_ERROR.SB_ERROR_SUCCESS, safeBox.OnNewMyAccountKeySet());
    }
}
