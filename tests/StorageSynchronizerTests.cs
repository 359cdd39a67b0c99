/*
 * Tests StorageSynchronizer by syncing a temp local folder with the box/ prefix of a
 * SafeBoxStorage kept in its own server directory, polling both sides until the expected state
 * appears. Each test starts with a.txt and sub/b.txt on disk and box/r.txt on the server, and
 * Start waits until the first pass has copied these both ways. Several tests dispose the engine
 * and build a new one on the same tracker directory to check what carries over a restart. Dispose
 * stops the engine before the storages, then deletes the whole root.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Threading;
using SafeBox;
using Xunit;

public class StorageSynchronizerTests : IDisposable
{
    /// <summary>
    /// The local, tracker and server directories all sit under this root, so one recursive delete
    /// clears them all.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "sbsync-" + Guid.NewGuid().ToString("N"));
    readonly string localDir;
    readonly string trackerDir;
    readonly SafeBoxStorage storage = new SafeBoxStorage();
    readonly LocalObjectStorage local = new LocalObjectStorage();
    /// <summary>
    /// Not readonly: tests replace it with engines of their own and set it to null once they have
    /// disposed of it, so Dispose does not dispose it a second time.
    /// </summary>
    StorageSynchronizer engine;
    readonly List<string> progress = new List<string>();

    public StorageSynchronizerTests()
    {
        localDir = Path.Combine(root, "local");
        trackerDir = Path.Combine(root, "tracker");
        Directory.CreateDirectory(Path.Combine(localDir, "sub"));
        // The server directory lies under root, apart from the local and tracker directories.
        Environment.SetEnvironmentVariable("SAFEBOX_SERVER_DIR", Path.Combine(root, "server"));
        Environment.SetEnvironmentVariable("SAFEBOX_SERVER_QUOTA", null);
        storage.Login("user", "secret", null);
        storage.CreateEncryptionFile("user", "secret");
        storage.LoadEncryptionKey();
        File.WriteAllText(Path.Combine(localDir, "a.txt"), "local a");
        File.WriteAllText(Path.Combine(localDir, "sub", "b.txt"), "local b");
        // box/r.txt exists only on the server, so the first pass must download it as r.txt.
        storage.PutObject("box/r.txt", new MemoryStream(Encoding.ASCII.GetBytes("remote r")));
    }

    public void Dispose()
    {
        if (engine != null)
            engine.Dispose();
        local.Dispose();
        storage.Dispose();
        Directory.Delete(root, true);
    }

    void Start()
    {
        engine = new StorageSynchronizer(local, storage, trackerDir);
        // Each progress event is stored as type, stage and full local path, the form Reported
        // looks for.
        engine.UpdateProgress += delegate(string name, CURRENT_ACTION_TYPE type, CURRENT_ACTION_STAGE stage)
        {
            // The lock keeps the handler's adds and Reported's reads from running over one
            // another.
            lock (progress)
                progress.Add(type + " " + stage + " " + name);
        };
        // The local prefix ends in a directory separator, just as the remote prefix box/ ends in a
        // slash.
        engine.AddSyncLocation(localDir + Path.DirectorySeparatorChar, "box/");
        // Start returns only after the initial sync has uploaded both local files and downloaded
        // r.txt, so tests begin from a synced state.
        WaitFor(() => Remote("box/a.txt") == "local a" && Remote("box/sub/b.txt") == "local b" && Local("r.txt") == "remote r");
    }

    internal static void WaitFor(Func<bool> condition)
    {
        // Polls at most 300 times at 100 ms, about 30 s in all, then asserts once more so that a
        // timeout fails the test.
        for (int i = 0; i < 300 && !condition(); i++)
            Thread.Sleep(100);
        Assert.True(condition());
    }

    string Remote(string name)
    {
        Stream data;
        NameValueCollection metadata;
        storage.GetObject(name, out data, out metadata);
        // A missing object gives null data, which is returned as null text.
        if (data == null)
            return null;
        using (StreamReader reader = new StreamReader(data))
            return reader.ReadToEnd();
    }

    string Local(string name)
    {
        string path = Path.Combine(localDir, name);
        try
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    bool Reported(string entry)
    {
        lock (progress)
            return progress.Contains(entry);
    }

    [Fact]
    public void AddingTheSyncLocationUploadsAndDownloadsAndReportsEachAction()
    {
        Start();
        string uploaded = Path.Combine(localDir, "sub", "b.txt");
        string downloaded = Path.Combine(localDir, "r.txt");
        // The END_SUCCESS entries are waited for first, so the START entries, reported before
        // them, must already be in the list.
        WaitFor(() => Reported("UPLOAD END_SUCCESS " + uploaded) && Reported("DOWNLOAD END_SUCCESS " + downloaded));
        Assert.True(Reported("UPLOAD START " + uploaded));
        Assert.True(Reported("DOWNLOAD START " + downloaded));
    }

    [Fact]
    public void LocalCreatesAndChangesAreUploaded()
    {
        Start();
        File.WriteAllText(Path.Combine(localDir, "sub", "c.txt"), "new c");
        File.WriteAllText(Path.Combine(localDir, "a.txt"), "changed a");
        WaitFor(() => Remote("box/sub/c.txt") == "new c" && Remote("box/a.txt") == "changed a");
        // a.txt was uploaded at start and again after the change, so it now has two versions.
        Assert.Equal(2, storage.ListVersions("box/a.txt").Count);
    }

    [Fact]
    public void LocalDeletesAreMarkedDeletedRemotely()
    {
        Start();
        File.Delete(Path.Combine(localDir, "a.txt"));
        WaitFor(() => storage.ListDeleted("box/").Length == 1);
        Assert.Equal("box/a.txt", storage.ListDeleted("box/")[0].name);
        // The local delete marks the object deleted and keeps its one version.
        Assert.Single(storage.ListVersions("box/a.txt"));
    }

    [Fact]
    public void ALocalDeleteOfAFileThatExistsIsNotCarriedOut()
    {
        Start();
        // Mono raises a replaced file's Created and Deleted in either order; here Deleted comes last.
        string path = Path.Combine(localDir, "a.txt");
        // Calling the engine directly fixes the order of the events, and a.txt still exists on
        // disk when the Deleted event arrives.
        engine.ObjectChanged(local, new SynchObjectInfo(path), ObjectChangeType.Modified);
        engine.ObjectChanged(local, new SynchObjectInfo(path), ObjectChangeType.Deleted);
        // The 5 s wait gives a queued delete time to run, so finding no delete afterwards means
        // something.
        Thread.Sleep(5000);
        Assert.Empty(storage.ListDeleted("box/"));
        Assert.Equal("local a", Remote("box/a.txt"));
    }

    [Fact]
    public void LocalRenamesAreRenamedRemotely()
    {
        Start();
        // Mono's watcher reports this as a delete and a create.
        File.Move(Path.Combine(localDir, "sub", "b.txt"), Path.Combine(localDir, "sub", "moved.txt"));
        // The move shows up as one new object and one deleted object, the old b.txt.
        WaitFor(() => SafeBoxStorageTests.Names(storage.ListObjects("box/sub/")).Contains("box/sub/moved.txt") && storage.ListDeleted("box/sub/").Length == 1);
        Assert.Equal(new List<string> { "box/sub/moved.txt" }, SafeBoxStorageTests.Names(storage.ListObjects("box/sub/")));

        // Where the watcher reports renames, LocalObjectStorage hands them on like this.
        engine.ObjectRenamed(local, new SynchObjectInfo(Path.Combine(localDir, "renamed.txt")), new SynchObjectInfo(Path.Combine(localDir, "a.txt")));
        // The new name is passed first and the old name second. Afterwards the single version sits
        // under box/renamed.txt and none remain under box/a.txt.
        WaitFor(() => storage.ListVersions("box/renamed.txt").Count == 1);
        Assert.Empty(storage.ListVersions("box/a.txt"));
    }

    [Fact]
    public void RemoteDeletesAreDeletedLocallyAfterARescan()
    {
        Start();
        storage.DeleteObject("box/sub/b.txt");
        // A rescan asked for while the last one's items run or its sweep is pending is skipped, so
        // the request is repeated every 5 s, which leaves the queued delete its 2.5 s wait.
        int polls = 0;
        // The checks at polls 0, 50, 100 and so on ask for a rescan before looking at the file.
        WaitFor(() => { if (polls++ % 50 == 0) engine.SynchronizeNow(); return Local(Path.Combine("sub", "b.txt")) == null; });
        // Only the file deleted on the server goes; a.txt is left untouched.
        Assert.Equal("local a", Local("a.txt"));
    }

    [Fact]
    public void FilesDeletedWhileStoppedAreDeletedRemotelyAtTheNextStart()
    {
        Start();
        engine.Dispose();
        // The file is deleted with no engine running, so only the next engine can notice that it
        // is gone.
        File.Delete(Path.Combine(localDir, "a.txt"));

        // As at a start: new storages, the sync location added and a rescan asked for at once. The
        // storage's monitor is stopped: its report of every object, when it comes after the sweep's
        // delete, cancels that delete until the next rescan.
        using (SafeBoxStorage nextStorage = new SafeBoxStorage())
        {
            nextStorage.Login("user", "secret", null);
            nextStorage.LoadEncryptionKey();
            // Disposing here, before the engine starts, is what stops this storage's monitor.
            nextStorage.Dispose();
            // Reusing trackerDir is what carries the earlier run's state over to this engine.
            engine = new StorageSynchronizer(new LocalObjectStorage(), nextStorage, trackerDir);
            engine.AddSyncLocation(localDir + Path.DirectorySeparatorChar, "box/");
            engine.SynchronizeNow();
            WaitFor(() => storage.ListDeleted("box/").Length == 1);
            // The extra 3 s checks that a.txt is not downloaded back after the delete on the
            // server.
            Thread.Sleep(3000);
            Assert.Null(Local("a.txt"));
            engine.Dispose();
            // Set to null so that the fixture's Dispose does not dispose this engine again.
            engine = null;
        }
    }

    [Fact]
    public void AChangeOfTheSameSizeMadeWhileStoppedIsUploadedAtTheNextStart()
    {
        Start();
        engine.Dispose();
        // Object names hold their time in whole seconds, so the new version comes a second later.
        Thread.Sleep(1100);
        string path = Path.Combine(localDir, "a.txt");
        DateTime written = File.GetLastWriteTimeUtc(path);
        File.WriteAllText(path, "LOCAL A");
        // The new text has the same 7 bytes as local a, so only the write time, moved a minute
        // past the old one, shows the change.
        File.SetLastWriteTimeUtc(path, written.AddMinutes(1));

        using (SafeBoxStorage nextStorage = new SafeBoxStorage())
        {
            nextStorage.Login("user", "secret", null);
            nextStorage.LoadEncryptionKey();
            engine = new StorageSynchronizer(new LocalObjectStorage(), nextStorage, trackerDir);
            engine.AddSyncLocation(localDir + Path.DirectorySeparatorChar, "box/");
            WaitFor(() => Remote("box/a.txt") == "LOCAL A");
            engine.Dispose();
            engine = null;
        }
    }

    /// <summary>
    /// Signals when a put begins, then holds it for up to 600 × 100 ms = 60 s, or until its cancel
    /// context is cancelling.
    /// </summary>
    class SlowStorage : SafeBoxStorage
    {
        public readonly ManualResetEvent putStarted = new ManualResetEvent(false);

        public override void PutObject(string name, Stream data, NameValueCollection metadata, ref CancelContext cancelContext, FileAttributes attributes)
        {
            putStarted.Set();
            for (int i = 0; i < 600 && !cancelContext.IsCancelling; i++)
                Thread.Sleep(100);
            base.PutObject(name, data, metadata, ref cancelContext, attributes);
        }
    }

    [Fact]
    public void DisposeCancelsRunningUploadsAndRecordsNoneOfThem()
    {
        using (SlowStorage slow = new SlowStorage())
        {
            slow.Login("user", "secret", null);
            slow.LoadEncryptionKey();
            engine = new StorageSynchronizer(local, slow, trackerDir);
            engine.AddSyncLocation(localDir + Path.DirectorySeparatorChar, "box/");
            // Waits until an upload is inside the slow put, so that Dispose meets a running
            // upload.
            Assert.True(slow.putStarted.WaitOne(30000));

            // Dispose runs on a thread of its own so the Join can bound it at 30 s, well under the
            // 60 s an uncancelled put would wait.
            Thread disposing = new Thread(engine.Dispose);
            disposing.Start();
            Assert.True(disposing.Join(30000));
            engine = null;
        }
        // The tracker database is opened directly to check that neither cancelled upload was
        // recorded.
        using (ObjectStorageTracker tracker = new ObjectStorageTracker(Path.Combine(trackerDir, "SafeBox.db")))
        {
            Assert.Null(tracker.GetObjectInformation(0, 1, "a.txt", true));
            Assert.Null(tracker.GetObjectInformation(0, 1, "sub/b.txt", true));
        }
        // a.txt never reached the server.
        Assert.Null(Remote("box/a.txt"));
    }

    [Fact]
    public void DisposeSavesTheStorageContextForTheNextEngine()
    {
        Start();
        // The storage's monitor stops first, so that no later pass changes the context saved.
        storage.Dispose();
        engine.Dispose();
        engine = null;
        // Read after both disposes, this is the context the engine saved.
        string manifestId = storage.GetContextInformation()["currentManifestId"];

        using (SafeBoxStorage nextStorage = new SafeBoxStorage())
        {
            nextStorage.Login("user", "secret", null);
            // Building the engine alone, with no sync location added, must restore that context
            // into the new storage.
            StorageSynchronizer next = new StorageSynchronizer(new LocalObjectStorage(), nextStorage, trackerDir);
            Assert.Equal(manifestId, nextStorage.GetContextInformation()["currentManifestId"]);
            next.Dispose();
        }
    }

    [Fact]
    public void RemovedSyncLocationsStopAndLaterOnesStillSync()
    {
        // The 200 extra files keep the first rescan's queue long, so items for it are still
        // waiting when the location is removed.
        for (int i = 0; i < 200; i++)
            File.WriteAllText(Path.Combine(localDir, "sub", "f" + i + ".txt"), "f");
        string prefix = localDir + Path.DirectorySeparatorChar;
        engine = new StorageSynchronizer(local, storage, trackerDir);
        engine.AddSyncLocation(prefix, "box/");
        // The location is removed as soon as the first upload lands.
        WaitFor(() => storage.ListObjects("box/sub/").Length > 0);

        // Drops the rescan items still queued for it.
        engine.RemoveSyncLocation(prefix, "box/");
        File.WriteAllText(Path.Combine(localDir, "d.txt"), "not synchronized");
        // The pause would give d.txt time to be handled if the removed location were still being
        // synced.
        Thread.Sleep(1000);
        string other = Path.Combine(root, "other");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "e.txt"), "synchronized");
        engine.AddSyncLocation(other + Path.DirectorySeparatorChar, "other/");

        // The new location must still sync despite the dropped items of the old one, and d.txt
        // must not have been uploaded.
        WaitFor(() => Remote("other/e.txt") == "synchronized");
        Assert.Null(Remote("box/d.txt"));
    }
}
