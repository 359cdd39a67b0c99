/*
 * Acts as the single COM-visible object behind three interfaces. It holds the logged-in session
 * (cloud storage, local storage and the StorageSynchronizer between them), the folder mappings and
 * the user settings, and turns synchronizer progress into listener events. Login builds the
 * session and, with autosync on, hands every active mapping to the synchronizer. Stop disposes the
 * session and runs from Login, Logout and Shutdown. Most public calls first check storage,
 * returning SB_ERROR_NOT_LOGGED_IN without it, and turn exceptions into a debug log entry and
 * SB_ERROR_UNKNOWN. Counters guarded by progressLock drive the work percent, the batch start and
 * end events, and the shell status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace SafeBox
{
    /// <summary>
    /// The one object the class factory hands to the GUI and the shell extension. It owns the cloud
    /// storage, the local storage and the StorageSynchronizer between them, keeps the settings that
    /// Utils reads and writes, and reports to the registered listeners.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class FileSynchronizer : ISafeBox, ISafeBoxShell, ISafeBoxManager
    {
        /// <summary>
        /// Saved through Utils.SaveSettings(this) after each change made here, and looked up
        /// case-insensitively by FindMapping.
        /// </summary>
        public List<FolderMapping> folderMappings = new List<FolderMapping>();
        public string USERNAME = string.Empty;
        public string PASSWORD = string.Empty;
        /// <summary>
        /// Reset to false on each Login before Utils.LoadAppSettings runs. Its value after loading
        /// selects the storage login option: plain, or MD5.
        /// </summary>
        public bool passwordIsPlain = false;
        /// <summary>
        /// Reset to true on each Login before the settings load. When still true after loading,
        /// Login registers the sync locations at once; otherwise that waits for SynchNow or
        /// SetAutosync(true).
        /// </summary>
        public bool autosync = true;

        /// <summary>
        /// All three are null while no session exists. storage != null is the logged-in test used
        /// throughout, and local and synchronizer are created only after storage.
        /// </summary>
        private SafeBoxStorage storage;
        private LocalObjectStorage local;
        private StorageSynchronizer synchronizer;
        /// <summary>
        /// Set once the sync locations of the mappings are handed to the synchronizer.
        /// </summary>
        private bool locationsAdded;
        /// <summary>
        /// The settings XML under the roaming application data folder, in a SafeBox subfolder.
        /// </summary>
        private string settingsFile;
        /// <summary>
        /// Guarded by locking the list itself. Raise iterates over a copy, so a listener may add or
        /// remove listeners during an event.
        /// </summary>
        private List<ISafeBoxEvents> listeners = new List<ISafeBoxEvents>();

        /// <summary>
        /// Actions of the current batch: a batch starts with the first START after all earlier
        /// actions ended. activeActions counts the started and not ended actions per name.
        /// </summary>
        private object progressLock = new object();
        /// <summary>
        /// Counters of the current batch, restarted from 0 when a new batch begins. The percent is
        /// actionsEnded * 100 / actionsStarted; for example, 1 of 4 ended gives 25.
        /// </summary>
        private int actionsStarted;
        private int actionsEnded;
        private List<string> failedActions = new List<string>();
        /// <summary>
        /// Case-insensitive, so a path in different casing still finds its entry. The count lets
        /// the same name be in progress more than once.
        /// </summary>
        private Dictionary<string, int> activeActions = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Creates the settings file when it is missing, and logs the last user back in when the
        /// settings hold that user's credentials.
        /// </summary>
        public FileSynchronizer()
        {
            string settingsFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\SafeBox";
            settingsFile = settingsFolder + @"\settings.xml";
            try
            {
                if (!File.Exists(settingsFile))
                {
                    Directory.CreateDirectory(settingsFolder);
                    // Writes a new file with an empty last user and an empty users list for Utils
                    // to read.
                    File.WriteAllText(settingsFile, "<settings><lastUser /><users /></settings>");
                }

                string username = Utils.GetLastUsername(settingsFile);
                string password = Utils.GetPasswordFromBase64Credentials(Utils.GetCredentials(settingsFile));
                // Logs in only when both the last user name and the stored password are non-empty;
                // otherwise the object starts logged out.
                if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
                {
                    bool loggedIn;
                    // The result is ignored. A refused or failed login leaves storage null.
                    Login(username, password, out loggedIn);
                }
            }
            catch (Exception e)
            {
                // Any failure here, such as a settings folder that cannot be created, is only
                // logged, and the object is still constructed, logged out.
                Utils.DbgOut("The last user could not be logged in", e);
            }
        }

        #region ISafeBox

        public SAFEBOX_ERROR TestFunction(string s)
        {
            Raise(delegate(ISafeBoxEvents listener) { listener.TestEvent(); });
            return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
        }

        public SAFEBOX_ERROR AddEventListener(ISafeBoxEvents listener)
        {
            // Duplicates are not checked, so a listener added twice receives each event twice.
            // Remove drops one occurrence.
            lock (listeners)
            {
                listeners.Add(listener);
            }
            return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
        }

        public SAFEBOX_ERROR RemoveEventListener(ISafeBoxEvents listener)
        {
            lock (listeners)
            {
                listeners.Remove(listener);
            }
            return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
        }

        /// <summary>
        /// Ends any current session first. A refused login keeps nothing.
        /// </summary>
        public SAFEBOX_ERROR Login(string username, string password, out bool loggedIn)
        {
            loggedIn = false;
            try
            {
                // Disposes any earlier session before its fields are overwritten.
                Stop();
                USERNAME = username;
                PASSWORD = password;
                passwordIsPlain = false;
                autosync = true;
                // Fields are reset to their defaults before this user's settings load, so values
                // from a previous user do not carry over.
                Utils.LoadAppSettings(this);

                SafeBoxStorage newStorage = new SafeBoxStorage();
                if (!newStorage.Login(username, password, null,
                    passwordIsPlain ? SafeBoxStorage.LoginOptions.None : SafeBoxStorage.LoginOptions.PasswordIsMD5))
                {
                    // On refused credentials the new storage is disposed and the user fields are
                    // cleared. The return value is still SB_ERROR_SUCCESS, and only loggedIn tells
                    // the outcome.
                    newStorage.Dispose();
                    USERNAME = string.Empty;
                    PASSWORD = string.Empty;
                    folderMappings.Clear();
                    return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
                }
                storage = newStorage;

                string[] names;
                long[] sizes;
                string[] eTags;
                // The account's encryption file is looked up under FILE_NAME, then FILE_NAME_NEW.
                // Only when neither List call returns true is a new one created from the
                // credentials.
                if (!storage.amazon.List(SafeBoxStorage.FILE_NAME, out names, out sizes, out eTags, 1) &&
                    !storage.amazon.List(SafeBoxStorage.FILE_NAME_NEW, out names, out sizes, out eTags, 1))
                {
                    storage.CreateEncryptionFile(username, password);
                }
                // A failure from here on lands in the catch, whose Stop disposes storage and any
                // local storage or synchronizer already made.
                storage.LoadEncryptionKey();
                Utils.SaveSettings(this);

                local = new LocalObjectStorage();
                synchronizer = new StorageSynchronizer(local, storage);
                // Subscribed before any location is added, so every progress report from this
                // synchronizer reaches the counters.
                synchronizer.UpdateProgress += OnUpdateProgress;
                if (autosync)
                {
                    AddSyncLocations();
                }
                loggedIn = true;
                return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                // A storage whose account key could not be loaded is not kept.
                Utils.DbgOut("Login failed", e);
                Stop();
                return SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
        }

        public SAFEBOX_ERROR GetWorkPercent(out long percent)
        {
            lock (progressLock)
            {
                // Equal counts, including 0 and 0 before any action, give 100. Otherwise the
                // division is integer: 3 ended of 7 started gives 300 / 7 = 42.
                percent = (actionsStarted == actionsEnded) ? 100 : actionsEnded * 100 / actionsStarted;
            }
            return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
        }

        /// <summary>
        /// The distinct first path segments of the stored files.
        /// </summary>
        public SAFEBOX_ERROR ListAllRemoteFolders(ref string[] remoteFolders, ref int nrFolders)
        {
            if (storage == null)
            {
                return SAFEBOX_ERROR.SB_ERROR_NOT_LOGGED_IN;
            }
            try
            {
                List<string> folders = new List<string>();
                foreach (SynchObjectInfo info in storage.ListObjects(string.Empty))
                {
                    // Keys use '/' as separator, so 'Docs/a/b.txt' gives 'Docs', and a key without
                    // '/' is its own folder. Contains is case-sensitive, so 'Docs' and 'docs' both
                    // appear.
                    string folder = info.name.Split('/')[0];
                    if (!folders.Contains(folder))
                    {
                        folders.Add(folder);
                    }
                }
                remoteFolders = folders.ToArray();
                nrFolders = remoteFolders.Length;
                return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Utils.DbgOut("The remote folders could not be listed", e);
                return SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
        }

        public SAFEBOX_ERROR AddFolderToSynchList(string fullPath, string remoteMatch)
        {
            // Every outcome, including failures, reaches listeners through OnAddFolderComplete at
            // the end. On success, OnFolderAdded comes first.
            SAFEBOX_ERROR result = SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            try
            {
                // The checks run in this order, and the first one that fails sets the result.
                if (storage == null)
                {
                    result = SAFEBOX_ERROR.SB_ERROR_NOT_LOGGED_IN;
                }
                else if (Utils.IsExcludedByDefault(fullPath))
                {
                    result = SAFEBOX_ERROR.SB_ERROR_LOCAL_FOLDER_IS_EXCLUDED;
                }
                else if (!Path.IsPathRooted(fullPath))
                {
                    result = SAFEBOX_ERROR.SB_ERROR_LOCAL_FOLDER_IS_NOT_ROOTED;
                }
                else if (!Utils.HasOnlyValidChars(fullPath))
                {
                    result = SAFEBOX_ERROR.SB_ERROR_LOCAL_FOLDER_NAME_INVALID;
                }
                else if (string.IsNullOrEmpty(remoteMatch) || remoteMatch.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                {
                    result = SAFEBOX_ERROR.SB_ERROR_REMOTE_FOLDER_NAME_INVALID;
                }
                else if (FindMapping(fullPath) != null)
                {
                    result = SAFEBOX_ERROR.SB_ERROR_LOCAL_FOLDER_ALREADY_SYNCHRONIZED;
                }
                else if (!Utils.IsAccessable(fullPath))
                {
                    result = SAFEBOX_ERROR.SB_ERROR_ACCESS_DENIED;
                }
                else
                {
                    // Stored in the form Utils.GetProperCasePath returns, while the duplicate
                    // check above compared fullPath as given.
                    FolderMapping mapping = new FolderMapping(Utils.GetProperCasePath(fullPath), remoteMatch);
                    mapping.added = DateTime.Now;
                    folderMappings.Add(mapping);
                    Utils.SaveSettings(this);
                    // Registers the new location only when locations are already registered.
                    // Otherwise the next AddSyncLocations picks the mapping up if it is active.
                    if (locationsAdded)
                    {
                        AddSyncLocation(mapping);
                    }
                    Raise(delegate(ISafeBoxEvents listener) { listener.OnFolderAdded(mapping.local, mapping.remote); });
                }
            }
            catch (Exception e)
            {
                Utils.DbgOut("The folder could not be added", e);
                result = SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
            Raise(delegate(ISafeBoxEvents listener) { listener.OnAddFolderComplete(fullPath, remoteMatch, result); });
            return result;
        }

        public SAFEBOX_ERROR IsLoggedIn(out bool loggedIn)
        {
            loggedIn = storage != null;
            return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
        }

        public SAFEBOX_ERROR SynchNow()
        {
            if (storage == null)
            {
                return SAFEBOX_ERROR.SB_ERROR_NOT_LOGGED_IN;
            }
            try
            {
                // Without autosync the locations are registered here first, so SynchNow also
                // covers that case.
                if (!locationsAdded)
                {
                    AddSyncLocations();
                }
                synchronizer.SynchronizeNow();
                return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Utils.DbgOut("Synchronizing failed", e);
                return SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
        }

        public SAFEBOX_ERROR GetProperties(ref long storageQuota, ref long usedQuota)
        {
            if (storage == null)
            {
                return SAFEBOX_ERROR.SB_ERROR_NOT_LOGGED_IN;
            }
            try
            {
                storage.GetProperties(ref storageQuota, ref usedQuota);
                return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Utils.DbgOut("The properties could not be read", e);
                return SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
        }

        public SAFEBOX_ERROR SetAutosync(bool autosync)
        {
            if (storage == null)
            {
                return SAFEBOX_ERROR.SB_ERROR_NOT_LOGGED_IN;
            }
            try
            {
                // Turning autosync off only saves the setting. Locations already registered stay
                // registered until the session stops.
                this.autosync = autosync;
                Utils.SaveSettings(this);
                if (autosync && !locationsAdded)
                {
                    AddSyncLocations();
                }
                return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Utils.DbgOut("Autosync could not be set", e);
                return SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
        }

        public SAFEBOX_ERROR GetAutosync(ref bool autosync)
        {
            autosync = this.autosync;
            return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
        }

        /// <summary>
        /// Stops like Logout but keeps the credentials, then ends the server's message loop.
        /// </summary>
        public SAFEBOX_ERROR Shutdown()
        {
            try
            {
                Stop();
                // Stop runs first, so the session is disposed before the loop may end.
                ComNativeMethods.QuitIfUnused();
                return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Utils.DbgOut("Shutdown failed", e);
                return SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
        }

        public SAFEBOX_ERROR EditFolder(string localPathBeforeEdit, string localPathAfterEdit, string remotePathAfterEdit)
        {
            if (storage == null)
            {
                return SAFEBOX_ERROR.SB_ERROR_NOT_LOGGED_IN;
            }
            try
            {
                FolderMapping mapping = FindMapping(localPathBeforeEdit);
                if (mapping == null)
                {
                    return SAFEBOX_ERROR.SB_ERROR_LOCAL_FOLDER_NAME_INVALID;
                }
                if (locationsAdded)
                {
                    // The old pair, built from the mapping's current values, is removed before the
                    // mapping changes. The new pair is added after saving.
                    synchronizer.RemoveSyncLocation(LocalPrefix(mapping), mapping.remote + "/");
                }
                // The new paths are stored exactly as passed in.
                mapping.local = localPathAfterEdit;
                mapping.remote = remotePathAfterEdit;
                Utils.SaveSettings(this);
                if (locationsAdded)
                {
                    AddSyncLocation(mapping);
                }
                Raise(delegate(ISafeBoxEvents listener) { listener.OnFolderEdited(localPathBeforeEdit, localPathAfterEdit, remotePathAfterEdit); });
                return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Utils.DbgOut("The folder could not be edited", e);
                return SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
        }

        /// <summary>
        /// Clears the password, so that the next start does not log in again.
        /// </summary>
        public SAFEBOX_ERROR Logout()
        {
            if (storage == null)
            {
                return SAFEBOX_ERROR.SB_ERROR_NOT_LOGGED_IN;
            }
            try
            {
                // Stop runs before the cleared PASSWORD is saved. USERNAME and the mappings are
                // kept.
                Stop();
                PASSWORD = string.Empty;
                Utils.SaveSettings(this);
                return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Utils.DbgOut("Logout failed", e);
                return SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
        }

        public SAFEBOX_ERROR OnNewMyAccountKeySet()
        {
            if (storage == null)
            {
                return SAFEBOX_ERROR.SB_ERROR_NOT_LOGGED_IN;
            }
            try
            {
                // Reloads the key into the existing storage without rebuilding the synchronizer.
                storage.LoadEncryptionKey();
                return SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            }
            catch (Exception e)
            {
                Utils.DbgOut("The account key could not be loaded", e);
                return SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
        }

        #endregion

        #region ISafeBoxShell

        /// <summary>
        /// itemList holds full local paths separated by '|'. Each one under an active mapping is
        /// marked deleted in the storage, its versions kept, and removed locally.
        /// </summary>
        public void DeleteFromSafeBox(string itemList)
        {
            try
            {
                // Empty segments, as from '||' or a trailing '|', are dropped.
                foreach (string path in itemList.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string key = Utils.GetKeyFromFile(this, path);
                    // Paths without a key are skipped, and every path is skipped while logged out.
                    if (storage == null || string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    bool isDir = Directory.Exists(path);
                    // The storage is updated before the local item is removed. If either step
                    // throws, the catch outside the loop also skips the remaining paths.
                    storage.DeleteObject(key, isDir);
                    if (isDir)
                    {
                        Directory.Delete(path, true);
                    }
                    else
                    {
                        File.Delete(path);
                    }
                }
            }
            catch (Exception e)
            {
                Utils.DbgOut("Deleting from SafeBox failed", e);
            }
        }

        /// <summary>
        /// 0: not under an active mapping, 1: synchronized, 2: an action on it has started and not
        /// ended.
        /// </summary>
        public int GetShellObjectStatus(string fullPath)
        {
            if (string.IsNullOrEmpty(Utils.GetKeyFromFile(this, fullPath)))
            {
                return 0;
            }
            lock (progressLock)
            {
                // Exact, case-insensitive name lookup. A folder reads 2 only when an action runs
                // under the folder's own path, not under a file inside it.
                return activeActions.ContainsKey(fullPath) ? 2 : 1;
            }
        }

        public void GetIconPathPrefix(ref string iconPathPrefix)
        {
            iconPathPrefix = InstallDir();
        }

        public void GetPreviousVersions(string fullPath, ref string[] previousVersions, ref string[] versionIds)
        {
            List<string> times = new List<string>();
            List<string> ids = new List<string>();
            try
            {
                string key = Utils.GetKeyFromFile(this, fullPath);
                if (storage != null && !string.IsNullOrEmpty(key))
                {
                    // Each version gives its timestamp in the current culture's format and its id
                    // as hex. The two arrays line up by index. If listing fails partway, the
                    // arrays keep what was read before the exception.
                    foreach (SafeBoxStorage.VersionedObject version in storage.ListVersions(key))
                    {
                        times.Add(version.timestamp.ToString());
                        ids.Add(SafeBoxStorage.ByteArrayToHex(version.id));
                    }
                }
            }
            catch (Exception e)
            {
                Utils.DbgOut("The previous versions could not be listed", e);
            }
            previousVersions = times.ToArray();
            versionIds = ids.ToArray();
        }

        /// <summary>
        /// Writes the version over the local file; the synchronizer then uploads it as a new
        /// version.
        /// </summary>
        public void RestorePreviousVersion(string fullPath, string versionId)
        {
            SAFEBOX_ERROR result = SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            // Reported as its own action, so it counts in the work percent and the shell shows the
            // file as busy until the end stage below.
            OnUpdateProgress(fullPath, CURRENT_ACTION_TYPE.RESTORE_PREV_VERSION, CURRENT_ACTION_STAGE.START);
            try
            {
                WriteVersion(fullPath, fullPath, versionId);
            }
            catch (Exception e)
            {
                Utils.DbgOut("The previous version could not be restored", e);
                result = SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
            OnUpdateProgress(fullPath, CURRENT_ACTION_TYPE.RESTORE_PREV_VERSION,
                (result == SAFEBOX_ERROR.SB_ERROR_SUCCESS) ? CURRENT_ACTION_STAGE.END_SUCCESS : CURRENT_ACTION_STAGE.END_ERROR);
            Raise(delegate(ISafeBoxEvents listener) { listener.OnRestoredPreviousVersionComplete(fullPath, result); });
        }

        public void CopyPreviousVersionTo(string fullPath, string newPath, string restoreFrom, string restoreTo, string versionId)
        {
            SAFEBOX_ERROR result = SAFEBOX_ERROR.SB_ERROR_SUCCESS;
            try
            {
                WriteVersion(fullPath, newPath, versionId);
            }
            catch (Exception e)
            {
                Utils.DbgOut("The previous version could not be copied", e);
                result = SAFEBOX_ERROR.SB_ERROR_UNKNOWN;
            }
            DateTime from;
            DateTime to;
            // TryParse results are ignored, so an unparseable date becomes DateTime.MinValue. This
            // copy is not reported through OnUpdateProgress.
            DateTime.TryParse(restoreFrom, out from);
            DateTime.TryParse(restoreTo, out to);
            Raise(delegate(ISafeBoxEvents listener) { listener.OnCopiedPreviousVersionToComplete(fullPath, newPath, from, to, result); });
        }

        public bool IsLoggedIn()
        {
            return storage != null;
        }

        #endregion

        #region ISafeBoxManager

        public void GetSafeBoxGUIInterface(ref ISafeBox iSafeBoxGUI)
        {
            iSafeBoxGUI = this;
        }

        public void GetSafeBoxShellInterface(ref ISafeBoxShell iSafeBoxShell)
        {
            iSafeBoxShell = this;
        }

        public void GetProductName(ref string productName)
        {
            productName = "SafeBox";
        }

        public void GetInstallDir(ref string installDir)
        {
            installDir = InstallDir();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Stops and disposes the synchronizer and both storages.
        /// </summary>
        private void Stop()
        {
            if (synchronizer != null)
            {
                synchronizer.Dispose();
                synchronizer = null;
            }
            if (local != null)
            {
                local.Dispose();
                local = null;
            }
            if (storage != null)
            {
                storage.Dispose();
                storage = null;
            }
            locationsAdded = false;
        }

        private void AddSyncLocations()
        {
            foreach (FolderMapping mapping in folderMappings)
            {
                if (mapping.active)
                {
                    AddSyncLocation(mapping);
                }
            }
            locationsAdded = true;
        }

        private void AddSyncLocation(FolderMapping mapping)
        {
            // The remote side is the mapping's name followed by '/', for example 'Docs/'.
            synchronizer.AddSyncLocation(LocalPrefix(mapping), mapping.remote + "/");
        }

        private static string LocalPrefix(FolderMapping mapping)
        {
            // Ensures exactly one trailing separator: 'C:\Data' becomes 'C:\Data\', and 'C:\Data\'
            // stays as it is.
            return mapping.local.EndsWith(Path.DirectorySeparatorChar.ToString()) ? mapping.local : mapping.local + Path.DirectorySeparatorChar;
        }

        private FolderMapping FindMapping(string localPath)
        {
            // The third argument makes the comparison ignore case. Returns the first match, or
            // null.
            return folderMappings.Find(delegate(FolderMapping mapping) { return string.Compare(mapping.local, localPath, true) == 0; });
        }

        private static string InstallDir()
        {
            // Empty when the value is missing, null when the key itself is missing.
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IxroTix\SafeBox", @"Directory", string.Empty) as string;
        }

        private void WriteVersion(string fullPath, string targetPath, string versionId)
        {
            Stream data;
            FileAttributes attributes;
            // The key comes from fullPath even when the data is written to targetPath.
            storage.GetObject(Utils.GetKeyFromFile(this, fullPath), out data, versionId, out attributes);
            if (data == null)
            {
                // A null stream becomes an exception, so callers report END_ERROR or
                // SB_ERROR_UNKNOWN.
                throw new FileNotFoundException("No such version", fullPath);
            }
            local.PutObject(targetPath, data);
            data.Close();
        }

        /// <summary>
        /// Calls every listener; an exception in one is logged and never reaches the caller.
        /// </summary>
        private void Raise(System.Action<ISafeBoxEvents> call)
        {
            ISafeBoxEvents[] current;
            lock (listeners)
            {
                // A copy is taken under the lock, so listeners are called without holding it.
                current = listeners.ToArray();
            }
            foreach (ISafeBoxEvents listener in current)
            {
                try
                {
                    call(listener);
                }
                catch (Exception e)
                {
                    Utils.DbgOut("A listener failed", e);
                }
            }
        }

        /// <summary>
        /// Receives the synchronizer's progress and turns it into the listeners' events.
        /// </summary>
        private void OnUpdateProgress(string name, CURRENT_ACTION_TYPE type, CURRENT_ACTION_STAGE stage)
        {
            bool batchStarted = false;
            bool actionEnded = false;
            bool batchEnded = false;
            long percent;
            string[] failed = null;
            lock (progressLock)
            {
                int count;
                // count is 0 for a name that is not active.
                activeActions.TryGetValue(name, out count);
                if (stage == CURRENT_ACTION_STAGE.START)
                {
                    // A START while the counts are equal opens a new batch: the counters restart
                    // and earlier failures are forgotten. After 3 of 3 ended, a START gives 1
                    // started and 0 ended, so the percent reads 0.
                    batchStarted = actionsStarted == actionsEnded;
                    if (batchStarted)
                    {
                        actionsStarted = actionsEnded = 0;
                        failedActions.Clear();
                    }
                    actionsStarted++;
                    activeActions[name] = count + 1;
                }
                else if (stage == CURRENT_ACTION_STAGE.END_SUCCESS || stage == CURRENT_ACTION_STAGE.END_ERROR)
                {
                    actionEnded = true;
                    // Example: with 3 started, the third END makes the counts equal, so batchEnded
                    // is true. failed lists every END_ERROR name of the batch, repeats included.
                    actionsEnded++;
                    if (stage == CURRENT_ACTION_STAGE.END_ERROR)
                    {
                        failedActions.Add(name);
                    }
                    // Decrements the count, and removes the entry at its last END so
                    // GetShellObjectStatus drops back to 1.
                    if (count > 1)
                    {
                        activeActions[name] = count - 1;
                    }
                    else
                    {
                        activeActions.Remove(name);
                    }
                    batchEnded = actionsStarted == actionsEnded;
                    failed = failedActions.ToArray();
                }
            }
            // Read after leaving the lock, so another thread's update may already be included.
            GetWorkPercent(out percent);

            // Events are raised outside progressLock, in this order: action change, not enough
            // space, batch start, percent, batch end with quotas.
            Raise(delegate(ISafeBoxEvents listener) { listener.OnCurrentActionChanged(name, type, stage); });
            if (type == CURRENT_ACTION_TYPE.REPORT_NOT_ENOUGH_SPACE)
            {
                Raise(delegate(ISafeBoxEvents listener) { listener.OnNotEnoughSpace(name); });
            }
            if (batchStarted)
            {
                // A starting batch has no failures yet.
                Raise(delegate(ISafeBoxEvents listener) { listener.OnWorkingNowChanged(true, new string[0]); });
            }
            if (actionEnded)
            {
                Raise(delegate(ISafeBoxEvents listener) { listener.OnWorkPercentChanged((int)percent); });
            }
            if (batchEnded)
            {
                Raise(delegate(ISafeBoxEvents listener) { listener.OnWorkingNowChanged(false, failed); });
                long storageQuota = 0;
                long usedQuota = 0;
                // Quotas are reported only when the storage query succeeds, which it cannot do
                // while logged out.
                if (GetProperties(ref storageQuota, ref usedQuota) == SAFEBOX_ERROR.SB_ERROR_SUCCESS)
                {
                    Raise(delegate(ISafeBoxEvents listener) { listener.OnUpdateQuotas(usedQuota, storageQuota); });
                }
            }
        }

        #endregion
    }
}
