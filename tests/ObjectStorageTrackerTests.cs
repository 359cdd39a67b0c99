/*
 * Tests ObjectStorageTracker on a fresh database file for each test. Sync ids are handed out as
 * the lowest free number. Local paths match regardless of case, but remote names must match
 * exactly. Object entries are found without regard to case, and old entries come back under their
 * full names. Stored properties keep null values.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using SafeBox;
using Xunit;

public class ObjectStorageTrackerTests : IDisposable
{
    readonly string file = Path.Combine(Path.GetTempPath(), "tracker-" + Guid.NewGuid().ToString("N") + ".db");
    readonly ObjectStorageTracker tracker;

    public ObjectStorageTrackerTests()
    {
        tracker = new ObjectStorageTracker(file);
    }

    public void Dispose()
    {
        tracker.Dispose();
        File.Delete(file);
    }

    int CreateSync(string local, string remote, bool expectNew)
    {
        int syncId;
        bool isNew;
        // The helper passes the same two flags on every call and checks whether the tracker
        // reports the pair as new.
        tracker.CreateSync(local, false, remote, true, out syncId, out isNew);
        Assert.Equal(expectNew, isNew);
        return syncId;
    }

    [Fact]
    public void CreateSyncHandsOutTheLowestFreeIdAndFindsKnownPairs()
    {
        Assert.Equal(0, CreateSync("/home/a/", "a/", true));
        Assert.Equal(1, CreateSync("/home/b/", "b/", true));
        // The local path differs only in case, so the pair is found again with id 0 and isNew
        // false.
        Assert.Equal(0, CreateSync("/HOME/A/", "a/", false));
        Assert.Equal(2, CreateSync("/home/c/", "c/", true));
        tracker.DeleteSync("/home/b/", false, "b/", true);
        Assert.Equal(-1, tracker.GetSyncId("/home/b/", false, "b/", true));
        // Deleting the pair with id 1 frees that id, and the next new pair gets it back.
        Assert.Equal(1, CreateSync("/home/d/", "d/", true));
        Assert.Equal(2, tracker.GetSyncId("/home/C/", false, "c/", true));
        // The remote name differs only in case, and that gives -1, so remote names are compared
        // with case.
        Assert.Equal(-1, tracker.GetSyncId("/home/c/", false, "C/", true));
    }

    [Fact]
    public void EntriesAreFoundWithoutCaseAndOldOnesComeBackWithFullNames()
    {
        int syncId = CreateSync("/home/a/", "box/", true);
        SynchObjectInfo info = new SynchObjectInfo("/home/a/Sub/F.txt", 5, new DateTime(2020, 1, 2, 3, 4, 5), "abc",
            SynchObjectInfo.InfoType.Size | SynchObjectInfo.InfoType.LastModified | SynchObjectInfo.InfoType.Md5);
        tracker.SetObjectInformation(new ObjectStorageTracker.ObjectTrackingInfo(syncId, "Sub/F.txt", 0, info));
        tracker.SetObjectInformation(new ObjectStorageTracker.ObjectTrackingInfo(syncId, "Sub/F.txt", 1, new SynchObjectInfo("box/Sub/F.txt")));

        ObjectStorageTracker.ObjectTrackingInfo found = tracker.GetObjectInformation(syncId, 0, "sub/f.txt", false);
        // The entry was stored with three flags, yet it reads back with the All mask.
        Assert.Equal(SynchObjectInfo.InfoType.All, found.objectInfo.infoTypeMask);
        Assert.Equal(info.lastModified, found.objectInfo.lastModified);
        Assert.Null(tracker.GetObjectInformation(syncId, 1, "sub/f.txt", true));

        // The entry was just written, so it is not older than a minute ago. A cutoff a minute
        // ahead finds it, even with -1 as the sync id.
        Assert.Empty(tracker.GetEntriesOlderThan(-1, 0, DateTime.UtcNow.AddMinutes(-1)));
        // The entry comes back with the full local path and not with the relative "Sub/F.txt" it
        // was stored under.
        Assert.Equal("/home/a/Sub/F.txt", tracker.GetEntriesOlderThan(-1, 0, DateTime.UtcNow.AddMinutes(1))[0].objectInfo.name);
        Assert.Equal("box/Sub/F.txt", tracker.GetEntriesOlderThan(syncId, 1, DateTime.UtcNow.AddMinutes(1))[0].objectInfo.name);
    }

    [Fact]
    public void PropertiesKeepNullValues()
    {
        NameValueCollection properties = new NameValueCollection();
        properties.Add("marker", "m1");
        properties.Add("versionId", null);
        tracker.SetProperties(properties);

        NameValueCollection stored = tracker.GetProperties();
        Assert.Equal("m1", stored["marker"]);
        // The null value survives the round trip and still counts as a key, so Count is 2.
        Assert.Null(stored["versionId"]);
        Assert.Equal(2, stored.Count);
    }
}
