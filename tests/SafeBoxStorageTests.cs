/*
 * Tests SafeBoxStorage against a server directory of its own in the temp folder, with a fresh user
 * whose encryption key is created and loaded before each test. The tests cover login, encrypted
 * put and get, versions stored as differences, rename, delete and undelete, quota, object streams,
 * change reporting and paged listings. Each test gets a new instance, so the constructor's
 * directory, account and key belong to that test alone, and Dispose closes the storage before
 * deleting the directory. Parallel runs are disabled for the assembly because the tests change
 * process-wide environment variables, which tests running at the same time would also see.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Collections.Specialized;
using Amazon.S3;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SafeBoxStorageTests : IDisposable
{
    /// <summary>
    /// A unique directory per instance keeps one test's stored objects out of another test's
    /// listings and used space.
    /// </summary>
    readonly string serverDir = Path.Combine(Path.GetTempPath(), "sbserver-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A unique name means Login never meets an account that an earlier run left with another
    /// password or key.
    /// </summary>
    readonly string user = "user-" + Guid.NewGuid().ToString("N");
    readonly SafeBoxStorage storage = new SafeBoxStorage();

    public SafeBoxStorageTests()
    {
        // Both variables are set before Login, the first call made on the storage. The quota is
        // cleared so that the limit set in the quota test does not hold here.
        Environment.SetEnvironmentVariable("SAFEBOX_SERVER_DIR", serverDir);
        Environment.SetEnvironmentVariable("SAFEBOX_SERVER_QUOTA", null);
        Assert.True(storage.Login(user, "secret", null));
        // CreateEncryptionFile stores the key object for the account and LoadEncryptionKey reads
        // it back. Gets need the loaded key, as the put-then-get test shows with a second storage.
        storage.CreateEncryptionFile(user, "secret");
        storage.LoadEncryptionKey();
    }

    public void Dispose()
    {
        storage.Dispose();
        // The recursive delete removes every object file the test wrote.
        Directory.Delete(serverDir, true);
    }

    /// <summary>
    /// Builds exactly size bytes of ASCII words. A given seed always gives the same bytes, so a
    /// test can rebuild the content it expects, as Text(1000, 4) is rebuilt after a rename.
    /// </summary>
    static byte[] Text(int size, int seed)
    {
        StringBuilder sb = new StringBuilder();
        Random random = new Random(seed);
        while (sb.Length < size)
            sb.Append("word").Append(random.Next(100000)).Append(' ');
        // ToString(0, size) cuts off the last word, so Text(100, 13) is exactly 100 bytes even
        // when that word runs past the end.
        return Encoding.ASCII.GetBytes(sb.ToString(0, size));
    }

    /// <summary>
    /// Reads the current version by name, using the overload that also returns metadata.
    /// </summary>
    static byte[] Get(SafeBoxStorage storage, string name)
    {
        Stream data;
        NameValueCollection metadata;
        storage.GetObject(name, out data, out metadata);
        return ReadAll(data);
    }

    static byte[] ReadAll(Stream data)
    {
        MemoryStream copy = new MemoryStream();
        data.CopyTo(copy);
        // The source stream is closed once it has been copied, so callers are left holding only
        // the byte array.
        data.Close();
        return copy.ToArray();
    }

    /// <summary>
    /// Sorts the names ordinally so that assertions do not depend on listing order. It is internal
    /// so that the synchronizer tests can use it too.
    /// </summary>
    internal static List<string> Names(SynchObjectInfo[] infos)
    {
        List<string> names = new List<SynchObjectInfo>(infos).ConvertAll(info => info.name);
        names.Sort(StringComparer.Ordinal);
        return names;
    }

    [Fact]
    public void LoginIsRefusedForAKnownUserWithAnotherPassword()
    {
        using (SafeBoxStorage other = new SafeBoxStorage())
        {
            // A wrong password for an existing account fails without blocking the right one
            // afterwards.
            Assert.False(other.Login(user, "wrong", null));
            Assert.True(other.Login(user, "secret", null));
        }
        // An account that holds no key object cannot give one.
        using (SafeBoxStorage other = new SafeBoxStorage())
        {
            // An unknown user name still logs in.
            Assert.True(other.Login(user + "-new", "secret", null));
            Assert.ThrowsAny<Exception>(() => other.LoadEncryptionKey());
        }
    }

    [Fact]
    public void PutThenGetGivesBackTheBytesEncryptedWithTheAccountKey()
    {
        byte[] small = Encoding.ASCII.GetBytes("a small plain text file");
        byte[] large = Text(150000, 1);
        storage.PutObject("docs/small.txt", new MemoryStream(small));
        storage.PutObject("docs/large.txt", new MemoryStream(large));

        Assert.Equal(small, Get(storage, "docs/small.txt"));
        Assert.Equal(large, Get(storage, "docs/large.txt"));
        using (SafeBoxStorage withoutKey = new SafeBoxStorage())
        {
            withoutKey.Login(user, "secret", null);
            // A storage logged in as the same user but with no key loaded cannot read the object.
            // Once the key is loaded, it reads the same bytes.
            Assert.ThrowsAny<Exception>(() => Get(withoutKey, "docs/small.txt"));
            withoutKey.LoadEncryptionKey();
            Assert.Equal(small, Get(withoutKey, "docs/small.txt"));
        }
    }

    [Fact]
    public void VersionsAreKeptAsDifferencesAndEachComesBack()
    {
        // Each version changes one more byte. Version 1 differs from version 0 at offset 70000,
        // and version 2 also differs at 120000.
        byte[][] contents = { Text(150000, 2), null, null };
        contents[1] = (byte[])contents[0].Clone();
        contents[1][70000] = (byte)'#';
        contents[2] = (byte[])contents[1].Clone();
        contents[2][120000] = (byte)'#';
        foreach (byte[] content in contents)
        {
            storage.PutObject("docs/large.txt", new MemoryStream(content));
            // Object names hold their time in whole seconds.
            System.Threading.Thread.Sleep(1100);
        }

        List<SafeBoxStorage.VersionedObject> versions = storage.ListVersions("docs/large.txt");
        Assert.Equal(3, versions.Count);
        // After sorting, index 0 holds the first version put, which is the full ObjectData. The
        // two later versions are differences.
        versions.Sort();
        Assert.Equal(SafeBoxStorage.ComponentType.ObjectData, versions[0].type);
        for (int i = 1; i < 3; i++)
        {
            Assert.Equal(SafeBoxStorage.ComponentType.ObjectDifference, versions[i].type);
            // A one-byte change must be stored in under 150000 / 10 = 15000 bytes, so storing a
            // full copy would fail this check.
            Assert.True(versions[i].size < contents[i].Length / 10, "difference of " + versions[i].size + " bytes");
        }
        for (int i = 0; i < 3; i++)
        {
            Stream data;
            FileAttributes attributes;
            // The hex form of each version's id selects that version. Difference versions must be
            // rebuilt to the exact bytes that were put.
            storage.GetObject("docs/large.txt", out data, SafeBoxStorage.ByteArrayToHex(versions[i].id), out attributes);
            Assert.Equal(contents[i], ReadAll(data));
        }
        // A newer file whose name starts with this one's is not one of its versions.
        storage.PutObject("docs/large.txt.bak", new MemoryStream(contents[0]));
        Assert.Equal(3, storage.ListVersions("docs/large.txt").Count);
        Assert.Equal(contents[2], Get(storage, "docs/large.txt"));
        // Both files are listed, each as an object of its own.
        Assert.Equal(new List<string> { "docs/large.txt", "docs/large.txt.bak" }, Names(storage.ListObjects("docs/")));
        // BitConverter gives dash-separated hex, so the dashes are removed. The final true
        // compares the strings ignoring case.
        string md5 = BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(contents[2])).Replace("-", "");
        Assert.Equal(md5, storage.GetObjectInformation("docs/large.txt", SynchObjectInfo.InfoType.Md5).md5, true);
    }

    [Fact]
    public void RenameMovesEveryVersion()
    {
        storage.PutObject("docs/a.txt", new MemoryStream(Text(1000, 3)));
        // The sleep gives the second version a different whole-second time.
        System.Threading.Thread.Sleep(1100);
        storage.PutObject("docs/a.txt", new MemoryStream(Text(1000, 4)));

        storage.RenameObject("docs/a.txt", "docs/b.txt");

        Assert.Empty(storage.ListVersions("docs/a.txt"));
        Assert.Equal(2, storage.ListVersions("docs/b.txt").Count);
        // A get of the new name returns the newest version, the one built from seed 4.
        Assert.Equal(Text(1000, 4), Get(storage, "docs/b.txt"));
    }

    [Fact]
    public void DeleteMarksFilesAndFoldersDeletedAndUndeleteBringsThemBack()
    {
        storage.PutObject("docs/a.txt", new MemoryStream(Text(1000, 5)));
        storage.PutObject("docs/sub/b.txt", new MemoryStream(Text(1000, 6)));
        storage.PutObject("docs/sub/c.txt", new MemoryStream(Text(1000, 7)));

        storage.DeleteObject("docs/a.txt");
        // A file deleted before does not stop the folder's delete.
        storage.DeleteObject("docs/sub/b.txt");
        // The true argument deletes the folder together with the files under it.
        storage.DeleteObject("docs/sub", true);

        Assert.Empty(storage.ListObjects("docs/"));
        // b.txt is listed once, although it was deleted alone and again with its folder.
        Assert.Equal(new List<string> { "docs/a.txt", "docs/sub/b.txt", "docs/sub/c.txt" }, Names(storage.ListDeleted("docs/")));
        // Deleting kept the file's one stored version rather than removing it.
        Assert.Single(storage.ListVersions("docs/sub/b.txt"));

        storage.UndeleteObject("docs/a.txt");
        storage.UndeleteObject("docs/sub/b.txt");
        Assert.Equal(new List<string> { "docs/a.txt", "docs/sub/b.txt" }, Names(storage.ListObjects("docs/")));
        Assert.Equal(Text(1000, 6), Get(storage, "docs/sub/b.txt"));

        // Putting a deleted name again takes it off the deleted list, so after the two undeletes
        // nothing is left there.
        storage.PutObject("docs/sub/c.txt", new MemoryStream(Text(1000, 12)));
        Assert.Empty(storage.ListDeleted("docs/"));
    }

    [Fact]
    public void QuotaIsReportedAndAPutPastItIsRefused()
    {
        storage.PutObject("docs/a.txt", new MemoryStream(Text(1000, 8)));
        long quota = 0, used = 0;
        storage.GetProperties(ref quota, ref used);
        // With SAFEBOX_SERVER_QUOTA unset, the quota is 2 GiB.
        Assert.Equal(2L * 1024 * 1024 * 1024, quota);
        long stored = 0;
        // Used space is the total length of the server files that have a matching .key file beside
        // them.
        foreach (string file in Directory.GetFiles(serverDir))
            if (File.Exists(file + ".key"))
                stored += new FileInfo(file).Length;
        Assert.Equal(stored, used);

        // The quota now leaves only 100 bytes free, too few for the 5000-byte put, which must
        // throw NotEnoughSpaceException.
        Environment.SetEnvironmentVariable("SAFEBOX_SERVER_QUOTA", (used + 100).ToString());
        Assert.Throws<NotEnoughSpaceException>(() => storage.PutObject("docs/b.txt", new MemoryStream(Text(5000, 9))));
    }

    [Fact]
    public void AnObjectStreamIsStoredWhenClosed()
    {
        byte[] content = Text(3000, 10);
        using (Stream stream = storage.CreateObjectStream("docs/streamed.txt"))
        {
            // Nothing is read back until the using block has closed the stream.
            stream.Write(content, 0, content.Length);
        }
        Assert.Equal(content, Get(storage, "docs/streamed.txt"));
    }

    [Fact]
    public void ListedChangesReportTheNewestVersionOfEachFile()
    {
        byte[] id = { 1, 2, 3, 4 };
        DateTime time = new DateTime(2026, 1, 1);
        // Two component names for the same file are built by hand, with the difference one hour
        // newer than the data. The single byte passed after the time is what the report shows as
        // md5.
        SynchObjectInfo newer = new SynchObjectInfo(storage.BuildComponentName(SafeBoxStorage.FILE_PREFIX + "docs/a.txt",
            SafeBoxStorage.ComponentType.ObjectDifference, 6, time.AddHours(1), new byte[] { 0xBB }, id, id, 1, FileAttributes.Normal));
        SynchObjectInfo older = new SynchObjectInfo(storage.BuildComponentName(SafeBoxStorage.FILE_PREFIX + "docs/a.txt",
            SafeBoxStorage.ComponentType.ObjectData, 6, time, new byte[] { 0xAA }, id, id, 1, FileAttributes.Normal));
        // With no one subscribed, nothing is reported.
        storage.ObjectsModifiedFilter(storage, new SynchObjectInfo[] { new SynchObjectInfo(newer) });
        // Both filters run before any handler is added, with Changed unset, and must not throw.
        storage.ObjectChangedFilter(storage, new SynchObjectInfo(older), ObjectChangeType.Modified);
        List<string> reported = new List<string>();
        storage.Changed += (source, info, change) => reported.Add(info.name + " " + info.md5);

        // Given both components of one file, the filter reports a single change. It is for the
        // newer component, and the name has the prefix stripped.
        storage.ObjectsModifiedFilter(storage, new SynchObjectInfo[] { newer, older });

        Assert.Equal(new List<string> { "docs/a.txt BB" }, reported);
    }

    [Fact]
    public void ListingsContinueAfterTheMarker()
    {
        foreach (string name in new[] { "docs/a.txt", "docs/b.txt", "docs/c.txt" })
            storage.PutObject(name, new MemoryStream(Text(100, 13)));

        // The marker need not name an object. Entries after docs/b are listed, so docs/a.txt is
        // left out.
        Assert.Equal(new List<string> { "docs/b.txt", "docs/c.txt" }, Names(storage.ListObjects("docs/", "docs/b")));
        using (SafeBoxRawStorage raw = new SafeBoxRawStorage())
        {
            raw.Login(user, "secret", null);
            // The raw storage lists stored component names under FILE_PREFIX. With the limit of 1,
            // the page holds a single entry.
            SynchObjectInfo[] page = raw.ListObjects(SafeBoxStorage.FILE_PREFIX + "docs/", SafeBoxStorage.FILE_PREFIX + "docs/b", true, 1);
            Assert.Single(page);
            // The raw name starts with the file's name and carries more after it, unlike the names
            // SafeBoxStorage lists.
            Assert.StartsWith(SafeBoxStorage.FILE_PREFIX + "docs/b.txt.{", page[0].name);
        }
    }

    [Fact]
    public void MissingObjectsAndVersionsGiveNoData()
    {
        Stream data;
        FileAttributes attributes;
        // Information for a missing name comes back as null rather than as an exception.
        Assert.Null(storage.GetObjectInformation("docs/none.txt", SynchObjectInfo.InfoType.Md5));
        storage.PutObject("docs/a.txt", new MemoryStream(Text(1000, 11)));
        // A get of this version id for the stored file, and a get of a missing file, both leave
        // data null rather than throwing.
        storage.GetObject("docs/a.txt", out data, "00000000", out attributes);
        Assert.Null(data);
        NameValueCollection metadata;
        storage.GetObject("docs/none.txt", out data, out metadata);
        Assert.Null(data);
    }
}
