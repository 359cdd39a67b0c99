/*
 * Stores named objects in an S3 bucket under keys prefixed with the logged-in username, and
 * reports remote changes through the ObjectsModified event. Each journaled put writes the object
 * and then a zero-length marker key under JOURNAL_PREFIX plus a UTC timestamp, so a listing of
 * that prefix after a saved marker yields the names written since. After Login succeeds, a
 * background thread wakes on a signal or on a timeout, reads the db.manifest object, and then
 * either lists everything or lists only the new journal markers, raising ObjectsModified with the
 * result. The progress fields currentManifestId and currentJournalMarker are shared between that
 * thread and GetContextInformation/SetContextInformation, and Dispose stops the thread.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Net;
using System.Collections;
using System.Collections.Specialized;
using System.Security.Cryptography;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Ionic.Zip;

/// <summary>
/// Every key sent to S3 is username + "/" + name, so Login or LoginFromServer must run before any
/// object call, or the keys start with an empty user part.
/// </summary>
public class SafeBoxRawStorage : IObjectStorage, IDisposable
{
    /// <summary>
    /// Used for every request; GetProperties reads its storageQuota and usedQuota.
    /// </summary>
    public AmazonS3Client amazon;
    protected string username;
    protected string password;
    protected string server;
    
    /// <summary>
    /// Backing delegates for the events below; of these, the monitor thread invokes
    /// objectsModified.
    /// </summary>
    ObjectChangedHandler ObjectChanged;
    ObjectRenamedHandler ObjectRenamed;
    ObjectsModifiedHandler objectsModified;

    private Hashtable monitoredPaths; // array of monitored object names(prefix or full-name)
    
    /// <summary>
    /// Only carried through GetContextInformation and SetContextInformation.
    /// </summary>
    private string currentDBVersionId;
    /// <summary>
    /// UTC timestamp set after a full listing; while it is null or empty, the next monitor pass
    /// lists everything.
    /// </summary>
    private string currentManifestId;
    /// <summary>
    /// The "timestamp/name" of the last journal entry reported; the next journal listing starts
    /// after JOURNAL_PREFIX plus this value.
    /// </summary>
    private string currentJournalMarker;
    /// <summary>
    /// Set after a journaled put or when db.manifest cannot be read; while true, each journal pass
    /// that reports changes rewrites db.manifest.
    /// </summary>
    private bool journalMarkerIsSet;

    /// <summary>
    /// Timeout in milliseconds for WaitAny in the monitor loop, so a pass runs at least every three
    /// minutes when nothing is signaled.
    /// </summary>
    const int STATE_WAIT_FOR_OBJECT_CHECK = 180000;
    /// <summary>
    /// Byte count at which EnsureSeekableStream spills its copy to a temporary file; -1 keeps the
    /// whole copy in memory.
    /// </summary>
    public static int MAX_MEM_BEFORE_DISK_CACHE = 6000000;
    public static string JOURNAL_TIMESTAMP_OBJECT_NAME = @"db.manifest";
    public static string JOURNAL_PREFIX = @"%(ch)"; // NOTE: should NOT contain any urlencoded characters!
    
    private MemoryStream manifestContent;
    /// <summary>
    /// Null until Login succeeds; Dispose only joins it when it was started.
    /// </summary>
    private Thread monitorThread;    

    /// <summary>
    /// Index 2 in the monitor's wait array; once set, WaitAny returns 2 and the loop ends.
    /// </summary>
    private ManualResetEvent shutDown = new ManualResetEvent(false);
    /// <summary>
    /// Created signaled, so the monitor's first wait returns 0 at once and the first pass does not
    /// wait for the timeout.
    /// </summary>
    private AutoResetEvent journalMarkerChanged = new AutoResetEvent(true);
    /// <summary>
    /// Index 1 in the wait array; AddObjectChangeNotification sets it, which makes the next pass do
    /// a full listing.
    /// </summary>
    private AutoResetEvent objectMonitorChanged = new AutoResetEvent(false);

    public SafeBoxRawStorage()
    {   
        AmazonS3Config config = new AmazonS3Config();
        config.CommunicationProtocol = Protocol.HTTP;
        amazon = new AmazonS3Client(false);

        // There is a limit on concurrent HTTP conections among other things. Need to increase it to get better performance.
        ServicePointManager.DefaultConnectionLimit = 50;
        // These ServicePointManager settings are process-wide, so they also apply to other HTTP
        // connections the application opens, not just to this client.
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.UseNagleAlgorithm = false;
        journalMarkerIsSet = false;
        monitoredPaths = new Hashtable(10);

        manifestContent = new MemoryStream();
    }

    /// <summary>
    /// Credentials are stored and the monitor thread is started only when the client login
    /// succeeds; on false nothing here changes.
    /// </summary>
    public bool Login(string username, string password, string server = null)
    {
        if (!amazon.Login(username, password, server))
            return false;

        this.username = username;
        this.password = password;
        this.server = server;

        monitorThread = new Thread(MonitorFunction);
        monitorThread.Start();

        return true;
    }

    /// <summary>
    /// Unlike Login, this does not start the monitor thread, so no ObjectsModified events are
    /// raised and server keeps its earlier value.
    /// </summary>
    public void LoginFromServer(string username, string password, string awsAccessKeyId, string awsSecretAccessKeyId, string bucket, long storageQuota, long usedQuota, string AUTH_SERV_ADDRESS)
    {
        this.username = username;
        this.password = password;
        amazon.LoginFromServer(username, password, awsAccessKeyId, awsSecretAccessKeyId, bucket, storageQuota, usedQuota, AUTH_SERV_ADDRESS);
    }

    public void GetProperties(ref long storageQuota, ref long usedQuota, bool refresh = true)
    {
        // With refresh false, the values returned are whatever the client last cached.
        if (refresh)
            amazon.UpdateProperties();
        storageQuota = amazon.storageQuota;
        usedQuota = amazon.usedQuota;
    }

    // ===============================
    //  Object storage implementation 
    // ===============================
    
    public virtual void PutObject(string name, Stream data, NameValueCollection metadata = null)
    {
        // Every PutObject overload journals the put; a new CancelContext stands for no
        // cancellation requested.
        CancelContext cancelContext = new CancelContext();
        FileAttributes attributes = FileAttributes.Normal;
        PutObjectEx(name, data, metadata, true, ref cancelContext, attributes);
    }

    public virtual void PutObject(string name, Stream data, NameValueCollection metadata, ref CancelContext cancelContext)
    {
        FileAttributes attributes = FileAttributes.Normal;
        PutObjectEx(name, data, metadata, true, ref cancelContext, attributes);
    }

    public virtual void PutObject(string name, Stream data, NameValueCollection metadata, ref CancelContext cancelContext, FileAttributes attributes)
    {
        PutObjectEx(name, data, metadata, true, ref cancelContext, attributes);
    }
    
    /// <summary>
    /// Steps run in this order: make the stream seekable, honor a pending cancel, upload, then
    /// write the journal marker, so a marker is written only after amazon.PutObject returns for the
    /// object. Because cancelContext is passed by ref and replaced, the caller's variable ends up
    /// holding a StreamCancelContext whose Cancel closes the stream being uploaded.
    /// </summary>
    protected void PutObjectEx(string name, Stream data, NameValueCollection metadata, bool markInJournal, ref CancelContext cancelContext, FileAttributes attributes)
    {
        Stream callerData = data;
        // After this call data may be a copy; a non-seekable caller stream has then been read to
        // its end and closed.
        EnsureSeekableStream(ref data);

        // A cancel requested before the upload starts marks the context cancelled, and neither the
        // object nor a marker is written.
        if (cancelContext != null && cancelContext.IsCancelling)
        {
            cancelContext.IsCancelled = true;
            return;
        }

        cancelContext = new StreamCancelContext(data);

        // Always put the object first. 
        {
            PutObjectRequest re = new PutObjectRequest();
            re.BucketName = AmazonS3Client.BUCKET;
            re.Key = username + "/" + name;
            re.InputStream = data;
            re.AutoCloseStream = false;
            re.Timeout = int.MaxValue;

            // Metadata entries are sent as x-amz-meta- headers; Content-Length is taken from
            // data.Length only when metadata is null, which needs the seekable stream from
            // EnsureSeekableStream.
            NameValueCollection req = new NameValueCollection(metadata != null ? metadata.Count + 2 : 2);
            if (metadata != null)
                for (int j = 0; j < metadata.Count; j++)
                    req.Add("x-amz-meta-" + metadata.GetKey(j), metadata.Get(j));
            else
                req.Add("Content-Length", data.Length.ToString());

            re.AddHeaders(req);

            amazon.PutObject(re);

            // A seekable copy made here is not the caller's to close.
            if (data != callerData)
                data.Close();
        }

        if (markInJournal)
        {
            /*
                  JournalMarker file for 'foo' :
                  <username>/%(ch)<datetime>/foo
             */
            Stream markerData = new MemoryStream();
            // The context now holds the empty marker stream, so a Cancel during this step closes
            // it instead of the object data.
            cancelContext = new StreamCancelContext(markerData);
            PutObjectRequest req = new PutObjectRequest();
            req.AutoCloseStream = false;
            req.BucketName = AmazonS3Client.BUCKET;
            // The timestamp fields are fixed-width and run from year down to milliseconds, so
            // ordinal order of marker keys follows UTC write order; the marker comparison in
            // ListObjectsEx relies on this.
            req.Key = username + "/" + JOURNAL_PREFIX + DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss-fffZ") + "/" + name;
            req.InputStream = markerData;
            req.AddHeader("Content-Length", "0");
            amazon.PutObject(req);

            journalMarkerIsSet = true;
        }
    }

    public virtual void GetObject(string name, out Stream data)
    {
        // Each GetObject overload forwards to GetObjectEx and discards whichever outputs it does
        // not return.
        NameValueCollection metadata; FileAttributes attributes;
        GetObjectEx(name, out data, out metadata, out attributes);
    }

    public virtual void GetObject(string name, out Stream data, out NameValueCollection metadata)
    {
        FileAttributes attributes;
        GetObjectEx(name, out data, out metadata, out attributes);
    }

    public virtual void GetObject(string name, out Stream data, out NameValueCollection metadata, out FileAttributes attributes)
    {
        GetObjectEx(name, out data, out metadata, out attributes);
    }    

    /// <summary>
    /// Hands out the response stream itself rather than a copy, so the data is read from the
    /// network as the caller consumes it. metadata always comes back null and attributes always
    /// Normal; on failure the name is logged and the exception rethrown.
    /// </summary>
    protected void GetObjectEx(string name, out Stream data, out NameValueCollection metadata, out FileAttributes attributes)
    {
        data = null;
        metadata = null;
        Stream memStream = null;
        attributes = FileAttributes.Normal;

        GetObjectResponse objResp = null;
        try
        {
            GetObjectRequest req = new GetObjectRequest();
            req.BucketName = AmazonS3Client.BUCKET;
            req.Timeout = int.MaxValue;
            req.Key = username + "/" + name;

            // The response is not disposed here: that would close the stream handed out, which
            // the caller closes when done.
            objResp = amazon.GetObject(req);
            memStream = objResp.ResponseStream;
            data = memStream;
        }
        catch (Exception)
        {
            if (memStream != null)
                memStream.Close();
            Console.WriteLine("Exception waiting for: " + name + "  - " + DateTime.Now.ToString());
            throw;
        }        
    }

    /// <summary>
    /// Asks the client for at most one entry for name and builds the info from the first one
    /// returned; the time is left at default(DateTime), and the mask leaves out the time. Returns
    /// null when List returns false.
    /// </summary>
    public virtual SynchObjectInfo GetObjectInformation(string name, SynchObjectInfo.InfoType infoTypeMask)
    {
        string[] names;
        long[] sizes;
        string[] ETags;        

        if (amazon.List(name, out names, out sizes, out ETags, 1))
            return new SynchObjectInfo(names[0], sizes[0], default(DateTime), ETags[0], SynchObjectInfo.InfoType.Name | SynchObjectInfo.InfoType.Size | SynchObjectInfo.InfoType.Md5);
        else                        
            return null;
    }

    public void RawDeleteObject(string name, bool isDir=false)
    {
        // Sends a delete for the user's key with an explicit zero Content-Length header.
        DeleteObjectRequest req = new DeleteObjectRequest();
        req.BucketName = AmazonS3Client.BUCKET;
        req.Key = username + "/" + name;
        NameValueCollection headers = new NameValueCollection(1);
        headers.Add("Content-Length", "0");
        req.AddHeaders(headers);
        amazon.DeleteObject(req);
    }
    
    /// <summary>
    /// What is written to the returned stream is stored as the object when the stream is closed.
    /// </summary>
    public Stream CreateObjectStream(string name)
    {
        return new ObjectWriteStream(this, name);
    }

    /// <summary>
    /// Virtual so a subclass can change deletion, while RenameObject still calls RawDeleteObject
    /// directly.
    /// </summary>
    public virtual void DeleteObject(string name, bool isDir=false)
    {
        RawDeleteObject(name);
    }

    public void CopyObject(string srcName, string dstName)
    {
        // A server-side copy within the same bucket; the object data does not pass through this
        // process.
        CopyObjectRequest req = new CopyObjectRequest();
        req.SourceBucket = AmazonS3Client.BUCKET;
        req.SourceKey = username + "/" + srcName;
        req.DestinationBucket = AmazonS3Client.BUCKET;
        req.DestinationKey = username + "/" + dstName;
        NameValueCollection headers = new NameValueCollection(1);
        headers.Add("Content-Length", "0");
        req.AddHeaders(headers);
        amazon.CopyObject(req);
    }
    public virtual void RenameObject(string srcName, string dstName)
    {
        // Copy-then-delete with equal names would delete the only copy, hence the early return; if
        // the delete throws after the copy, both names remain.
        if (srcName == dstName)
            return;

        CopyObject(srcName, dstName);
        RawDeleteObject(srcName);
    }
            
    /// <summary>
    /// Fetches the listing for prefix and filters it locally, skipping the first name ending in
    /// JOURNAL_PREFIX + "_", names at or before marker, names not starting with prefix when
    /// exactMatch is set, and names still starting with username + "/". Example: marker "%(ch)T1/a"
    /// against names "%(ch)T1/a" and "%(ch)T2/b" keeps only the second.
    /// </summary>
    private SynchObjectInfo[] ListObjectsEx(string prefix, string marker = null, bool exactMatch = true, int maxKeys = -1)
    {
        string[] objNames;
        long[] sizes;
        string[] ETags;

        string prefixWithSeparator = prefix;
        string prefixWithoutLeadingSeparator = username + "/";

        try
        {
            // With a marker, the names up to it are left out below, so maxKeys is applied there.
            amazon.List(prefix, out objNames, out sizes, out ETags, (marker == null) ? maxKeys : -1);
        }
        catch (Exception)
        {
            throw;
        }
        
        if (objNames == null)
            objNames = new string[0];
        List<SynchObjectInfo> objs = new List<SynchObjectInfo>(objNames.Length);
        bool journalPrefixAfterThis = false;
        for (int i = 0; i < objNames.Length; i++)
        {
            // Only the first such name is skipped; once the flag is set, later matches fall
            // through to the other checks.
            if (!journalPrefixAfterThis && objNames[i].EndsWith(JOURNAL_PREFIX + "_"))
            {
                journalPrefixAfterThis = true;
                continue;
            }

            // Only names after the marker are listed, so a listing continues where an earlier one
            // ended.
            if (marker != null && String.CompareOrdinal(objNames[i], marker) <= 0)
                continue;
            // This check follows the marker skip, so names before the marker do not count toward
            // maxKeys.
            if (maxKeys > 0 && objs.Count == maxKeys)
                break;

            if (exactMatch && !objNames[i].StartsWith(prefixWithSeparator))
                continue;

            if (objNames[i].StartsWith(prefixWithoutLeadingSeparator))
                continue;

            // An entry whose construction throws is dropped and the rest of the listing is kept.
            try
            {
                objs.Add(new SafeBoxRawStorageObject(objNames[i], sizes[i], ETags[i]));
            }
            catch (Exception)
            { 
            }
        }
        return objs.ToArray();
    }
    
    public virtual SynchObjectInfo[] ListObjects(string prefix, string marker = null, bool exactMatch = true, int maxKeys = -1)
    {
        return ListObjectsEx(prefix, marker, exactMatch, maxKeys);
    }

    // Copies a non-seekable stream to memory, switching to a temporary file once MAX_MEM_BEFORE_DISK_CACHE bytes have been read.
    protected void EnsureSeekableStream(ref Stream data)
    {
        // A seekable stream is returned unchanged at its current position; only non-seekable input
        // is copied.
        if (!data.CanSeek)
        {
            int count = 0;
            long totalCount = 0;
            byte[] buffer = new byte[8192];
            Stream memData = new MemoryStream(8192);
            memData.Position = 0;
            memData.SetLength(0);

            FileStream fileData = null;

            while ((count = data.Read(buffer, 0, buffer.Length)) > 0)
            {
                memData.Write(buffer, 0, count);
                totalCount += count;

                // With the default 6000000, the spill happens on the read that brings totalCount
                // to 6000000 or more; the bytes already in memory go to the file first and the
                // rest of the source follows, so the file holds the whole stream in order.
                if ((MAX_MEM_BEFORE_DISK_CACHE != -1) && (totalCount >= MAX_MEM_BEFORE_DISK_CACHE))
                {
                    // DeleteOnClose removes the temporary file when the returned stream is closed,
                    // as PutObjectEx does after the upload.
                    fileData = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, 8192, FileOptions.DeleteOnClose);
                    memData.Position = 0;
                    // Reads are capped at the buffer size. For example, with totalCount at 6000000,
                    // toCopy is 8192.
                    int toCopy = (int)((buffer.Length <= totalCount) ? buffer.Length : totalCount);
                    while ((count = memData.Read(buffer, 0, toCopy)) > 0)
                    {
                        fileData.Write(buffer, 0, count);
                        totalCount -= count;
                    }

                    while ((count = data.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fileData.Write(buffer, 0, count);
                    }
                    break;
                }
            }

            // The caller's original stream is closed here, not by the caller.
            data.Close();
            data = (fileData == null) ? memData : fileData;
            // Rewound so the upload starts at the first byte.
            data.Position = 0;
        }
    }

    // =======================
    //  Object storage events 
    // =======================

    public void AddObjectChangeNotification(string prefix)
    {
        // The prefix is stored as a key with a null value, so adding it twice keeps one entry; the
        // signal makes the next monitor pass a full listing.
        monitoredPaths[prefix] = null;
        objectMonitorChanged.Set();
    }

    public void RemoveObjectChangeNotification(string prefix)
    {
        // Does not signal the monitor, unlike adding a prefix.
        monitoredPaths.Remove(prefix);
    }

    public virtual event ObjectChangedHandler Changed
    {
        add
        {
            // The first subscription is added without taking the lock; later additions and every
            // removal lock on the type object, which all instances share.
            if (ObjectChanged == null)
            {
                ObjectChanged += value;
            }
            else
            {
                lock (typeof(SafeBoxRawStorage))
                {
                    ObjectChanged += value;
                }
            }
        }
        remove
        {   
            lock (typeof(SafeBoxRawStorage))
            {
                ObjectChanged -= value;
            }
        }
    }
    public virtual event ObjectRenamedHandler Renamed
    {
        add
        {
            if (ObjectRenamed == null)
            {
                ObjectRenamed += value;
            }
            else
            {
                lock (typeof(SafeBoxRawStorage))
                {
                    ObjectRenamed += value;
                }
            }
        }
        remove
        {
            lock (typeof(SafeBoxRawStorage))
            {
                ObjectRenamed -= value;
            }
        }
    }
    public event ObjectsModifiedHandler ObjectsModified
    {
        add
        {
            if (objectsModified == null)
            {
                objectsModified += value;
            }
            else
            {
                lock (typeof(SafeBoxRawStorage))
                {
                    objectsModified += value;
                }
            }
        }
        remove
        {
            lock (typeof(SafeBoxRawStorage))
            {
                objectsModified -= value;
            }
        }
    }
    // Implicitly launched only after successful login.
    private void MonitorFunction()
    {
        // The array order fixes what WaitAny returns: 0 for journalMarkerChanged, 1 for
        // objectMonitorChanged, 2 for shutDown, and WaitHandle.WaitTimeout when the timeout
        // passes.
        WaitHandle[] handles = new WaitHandle[3];
        handles[0] = journalMarkerChanged;
        handles[1] = objectMonitorChanged; 
        handles[2] = shutDown;  

        int res = 1;
        // Any result other than 2, including a timeout, runs one pass.
        while ((res = WaitHandle.WaitAny(handles, STATE_WAIT_FOR_OBJECT_CHECK, false)) != 2)
        {
            try
            {
                SynchObjectInfo[] objs;
                ObjectsModifiedHandler temp;
                string previousManifest;
                Stream manifestContentStream;
                NameValueCollection manifestContentMetadata;
                FileAttributes manifestContentAttributes;
                StreamReader sr;

                try
                {
                    GetObjectEx(JOURNAL_TIMESTAMP_OBJECT_NAME, out manifestContentStream, out manifestContentMetadata, out manifestContentAttributes);
                    if (manifestContentStream == null)
                        throw new Exception();                    

                    sr = new StreamReader(manifestContentStream);
                    previousManifest = sr.ReadToEnd();                    
                }
                catch (Exception)
                {
                    // The error could just mean no journal marker exists initially.
                    DateTime now = DateTime.Now;
                    // When db.manifest cannot be read, previousManifest becomes the current local
                    // time and journalMarkerIsSet is raised, so a journal pass that finds changes
                    // writes the manifest back.
                    previousManifest = now.ToString("yyyy-MM-ddTHH-mm-ss-fffZ");
                    journalMarkerIsSet = true;
                }

                // The pass is skipped when the manifest text equals currentManifestId, unless
                // objectMonitorChanged requested a full listing.
                if ((previousManifest == currentManifestId) && (res != 1))
                    continue;            

                // The full listing runs on a pass with no saved manifest id or after
                // AddObjectChangeNotification; afterwards currentManifestId holds a fresh UTC
                // timestamp, which later journal passes write into db.manifest.
                if (String.IsNullOrEmpty(currentManifestId) || (res == 1))
                {
                    objs = ListObjectsEx(String.Empty, null, false, -1);

                    temp = objectsModified;
                    temp(this, objs);
                    currentManifestId = DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ss-fffZ");
                }
                else
                {
                    // Lists journal entries after the last reported one; with currentJournalMarker
                    // null, every journal entry is listed.
                    objs = ListObjectsEx(JOURNAL_PREFIX, (currentJournalMarker == null) ? null : JOURNAL_PREFIX + currentJournalMarker, true);

                    if (objs.Length == 0)
                        continue;

                    // Removing the prefix leaves "timestamp/name", the form reported to handlers
                    // and stored as currentJournalMarker.
                    foreach (SynchObjectInfo objInfo in objs)
                        objInfo.name = objInfo.name.Substring(JOURNAL_PREFIX.Length);

                    temp = objectsModified;
                    temp(this, objs);

                    // Example: reported entries "T1/a" and "T2/b" leave the marker at "T2/b", so
                    // the next listing starts after "%(ch)T2/b".
                    currentJournalMarker = objs[objs.Length - 1].name;

                    // Recreate the journal marker if it was deleted / not created (i.e. the first listing of an existing database)
                    if (journalMarkerIsSet)
                    {
                        byte[] contents = Encoding.ASCII.GetBytes(currentManifestId);
                        MemoryStream ms = new MemoryStream(contents);
                        NameValueCollection cl = new NameValueCollection();
                        CancelContext canceld = new CancelContext();
                        FileAttributes attribs = 0;

                        // markInJournal is false, so writing the manifest adds no journal entry of
                        // its own.
                        PutObjectEx(JOURNAL_TIMESTAMP_OBJECT_NAME, ms, cl, false, ref canceld, attribs);
                    }
                }
            }
            catch (Exception)
            { 
            }
        }
    }

    public string GetAbsolutePath(string path)
    {
        // Builds the same key form that every request uses.
        return username + "/" + path;
    }

    #region IDisposable Members
    /// <summary>
    /// Setting shutDown makes WaitAny return 2, and Join blocks until any pass in progress,
    /// including its requests, has finished.
    /// </summary>
    public void Dispose()
    {        
        if (monitorThread != null)
        {
            shutDown.Set();
            monitorThread.Join();
        }
    }        
    #endregion

    public NameValueCollection GetContextInformation()
    {
        // Saves the monitor's progress; giving it to SetContextInformation on a later instance
        // resumes the journal listing at the same marker instead of doing a full listing.
        NameValueCollection coll = new NameValueCollection();
        coll.Add("currentDBVersionId", currentDBVersionId);
        coll.Add("currentJournalMarker", currentJournalMarker);
        coll.Add("currentManifestId", currentManifestId);

        return coll;
    }

    public void SetContextInformation(NameValueCollection coll)
    {
        // A missing key reads as null; a null currentManifestId makes the next monitor pass a full
        // listing.
        currentDBVersionId = coll["currentDBVersionId"];
        currentJournalMarker = coll["currentJournalMarker"];
        currentManifestId = coll["currentManifestId"];
    }               

    public bool IsCaseSensitive
    {
        get
        {
            return true;
        }
    }
    /// <summary>
    /// Buffers everything written in memory and stores it with PutObject, journaled, when the
    /// stream is closed.
    /// </summary>
    private sealed class ObjectWriteStream : MemoryStream
    {
        SafeBoxRawStorage storage;
        string name;
        public ObjectWriteStream(SafeBoxRawStorage storage, string name)
        {
            this.storage = storage;
            this.name = name;
        }
        public override void Close()
        {
            // Stores once, on the first close.
            if (storage != null)
            {
                SafeBoxRawStorage target = storage;
                // storage is cleared before the upload, so a later Close or Dispose does not store
                // again, even when the upload throws.
                storage = null;
                Position = 0;
                target.PutObject(name, this);
            }
            base.Close();
        }
    }
    private sealed class StreamCancelContext : CancelContext
    {
        Stream streamToClose;
        public StreamCancelContext(Stream stream)
        {
            streamToClose = stream;
        }
        /// <summary>
        /// Closing the stream makes an upload that is reading from it fail mid-transfer; the
        /// context is marked cancelled after that.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            streamToClose.Close();
            this.IsCancelled = true;
        }
    }
}
/// <summary>
/// Keeps the ETag in the md5 field; the mask covers name, size and md5 but no time.
/// </summary>
public class SafeBoxRawStorageObject : SynchObjectInfo
{
    public SafeBoxRawStorageObject(string name, long size, string ETag)
    {
        this.name = name;
        this.size = size;
        this.md5 = ETag;
        this.infoTypeMask = SynchObjectInfo.InfoType.Name | SynchObjectInfo.InfoType.Size | SynchObjectInfo.InfoType.Md5;     
    }
}
