/*
 * Stores objects as local files, using each object name directly as a file path. Writes go into a
 * temporary file that is then moved over the target, reads open shared FileStreams, and listings
 * walk the folder tree with TraverseTree. Each watched prefix gets one file watcher and one folder
 * watcher, both stored under the lower-cased prefix, and their events become SynchObjectInfo
 * values passed to the Changed and Renamed handler chains. The constructor starts syncThread,
 * which Dispose signals through stopEvent and then joins before releasing the watchers.
 * MonitoredStream reports byte counts of a wrapped stream to CloudStatistics, and PatchStream
 * reads patched output from a Differ.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Threading;
using System.IO;
using System.Security.Cryptography;
using System.ComponentModel;

public class LocalObjectStorage : IObjectStorage, IDisposable
{
	#region Private Members

	/// <summary>
	/// Keyed by the watched prefix in lower case, so adding and removing a prefix find the same
	/// entry whatever its letter case; each prefix has one file watcher here and one folder watcher
	/// in dirWatchers.
	/// </summary>
	private Dictionary<string, FileSystemWatcher> fsWatchers;
	private Dictionary<string, FileSystemWatcher> dirWatchers;

	/// <summary>
	/// These stay null until a handler is added; the watcher callbacks copy them to a local before
	/// the null check, so a concurrent remove cannot empty them between the check and the call.
	/// </summary>
	private ObjectChangedHandler changedEventHandlers = null;
    private ObjectRenamedHandler renamedEventHandlers = null;
    private ObjectsModifiedHandler modifiedEventHandlers = null;

    private Thread syncThread;
    private AutoResetEvent workSignal = new AutoResetEvent(true);
    private ManualResetEvent stopEvent = new ManualResetEvent(false);
	#endregion

	#region Constructors

	public LocalObjectStorage()
    {
		fsWatchers = new Dictionary<string, FileSystemWatcher>();
		dirWatchers = new Dictionary<string, FileSystemWatcher>();

        syncThread = new Thread(SyncThread);
        syncThread.Start();
    }

	public void Dispose()
    {
        stopEvent.Set();
        syncThread.Join();

        // The watchers stop reporting with the storage.
        foreach (FileSystemWatcher watcher in fsWatchers.Values) {
            watcher.Dispose();
        }
        foreach (FileSystemWatcher watcher in dirWatchers.Values) {
            watcher.Dispose();
        }
    }

	#endregion



	#region Methods implementing IObjectStorage

	/**
	 * Writes the stream to a file in the local folder that represents the node.
	 */
	public void PutObject(string name, Stream data, NameValueCollection metadata = null)
	{
		CancelContext cancelContext = new CancelContext();
        PutObject(name, data, metadata, ref cancelContext);
    }

    public void PutObject(string name, Stream data, NameValueCollection metadata, 
                          ref CancelContext cancelContext)
    {
        FileAttributes attributes = FileAttributes.Normal; 
        PutObject(name, data, metadata, ref cancelContext, attributes);
    }


    public void PutObject(string name, Stream data, NameValueCollection metadata, 
                          ref CancelContext cancelContext, FileAttributes attributes)
    {
		// Forward slashes become the platform separator, and the parent folder is created only
		// when the last separator sits past index 0: "a/b/c.txt" creates "a\b" on Windows, while
		// "c.txt" (index -1) creates nothing.
		int lastIndex = (name = name.Replace('/', Path.DirectorySeparatorChar)).LastIndexOf(Path.DirectorySeparatorChar);
		if( lastIndex > 0 )
        {
			Directory.CreateDirectory( name.Substring(0,lastIndex) );
        }

		byte[] buffer = new byte[32678];
		int len;

		FileStream fs;

		// The stream is copied into a new temporary file first, so the target is only touched
		// after the whole input has been read; a read error leaves the existing object intact.
		string tempFile = Path.GetTempFileName();
		fs = new FileStream(tempFile, FileMode.Create);
        try {
            while ((len = data.Read(buffer, 0, buffer.Length)) > 0)
                fs.Write(buffer, 0, len);
            fs.Close();

        try {
				// File.Move does not overwrite an existing target, so the old file is deleted
				// first.
				if (File.Exists(name))
				{
					File.Delete(name);
				}
				File.Move(tempFile, name);
				File.SetAttributes(name, attributes);
        } catch {
					// When deleting, moving or setting attributes fails, the target's ReadOnly,
					// Hidden and System flags are cleared, since ReadOnly alone makes File.Delete
					// fail, and the same steps run once more; any exception here reaches the outer
					// catch.
					FileAttributes objectAttributes = File.GetAttributes(name);
					objectAttributes &= ~(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
					File.SetAttributes(name, objectAttributes);
				if (File.Exists(name))
				{
					File.Delete(name);
				}
				File.Move(tempFile, name);
				File.SetAttributes(name, attributes);
        }
        } catch {
            try {
                // Close runs again so the temp file is released even when the copy loop threw; its
                // own errors are swallowed so the original exception is the one rethrown.
                fs.Close();
            } catch {
            }
            throw;
        } finally {
			try
			{
				// After a successful move the temp file no longer exists, so Exists skips the
				// delete; after a failure it is removed here, and errors are swallowed so cleanup
				// never replaces the result.
				if (File.Exists(tempFile)) File.Delete(tempFile);
			}
	        catch
	        {
	        }
        }
	}

	/**
	 * Opens a FileStream on the file that represents the node.
	 */
	public void GetObject(string name, out Stream data)
    {
        NameValueCollection metadata;
        GetObject(name, out data, out metadata);
    }

    public void GetObject(string name, out Stream data, out NameValueCollection metadata)
    {
        FileAttributes attributes;
        GetObject(name, out data, out metadata, out attributes);
    }

    public void GetObject(string name, out Stream data, out NameValueCollection metadata, 
                          out FileAttributes attributes)
    {
        // The caller owns the returned stream. Sharing ReadWrite and Delete lets other processes
        // write to or delete the file while it is open; no metadata is kept for local files.
        data = new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        attributes = File.GetAttributes(name);
        metadata = null;
    }
    
    public SynchObjectInfo GetObjectInformation(string name, SynchObjectInfo.InfoType infoTypeMask)
    {
        long size = -1;
        DateTime lastModified = new DateTime();
        string md5Str = string.Empty;

        try {
			FileInfo fi = new FileInfo(name);

			// Hidden desktop.ini files count as absent and give null; the test ignores case and
			// needs a backslash, so "C:\Docs\Desktop.INI" matches while a bare "desktop.ini" does
			// not.
			if ((fi.Attributes & FileAttributes.Hidden) != 0 && name.ToLower().EndsWith(@"\desktop.ini"))
				return null;


            // compute MD5
            if ((infoTypeMask & SynchObjectInfo.InfoType.Md5) != 0)
                md5Str = GetMD5HashFromFile(name);

			// get size & last modified
	        if ((infoTypeMask & SynchObjectInfo.InfoType.Size) != 0 ||
                (infoTypeMask & SynchObjectInfo.InfoType.LastModified) != 0)
            {
				// Both values are read when either Size or LastModified is requested; the mask
				// itself goes to SynchObjectInfo unchanged.
				lastModified = fi.LastWriteTimeUtc;
	            size = fi.Length;
            }

		    return new SynchObjectInfo(name, size, lastModified, md5Str, infoTypeMask);
        } catch (Exception) {
			// Any exception, for example a vanished file or a failed MD5 read, also gives null, so
			// null covers both skipped and unreadable files.
			return null;
        }
    }

    /**
	 * Opens a FileStream on the file that represents the node.
	 */
	public Stream CreateObjectStream(string name)
    {
		// OpenOrCreate opens for reading and writing without truncating, so writing fewer bytes
		// than an existing file holds leaves its old tail in place.
		return new FileStream(name, FileMode.OpenOrCreate);
	 }

	 public void DeleteObject(string name, bool isDir = false)
    {
		// A missing name returns silently; File.Exists is false for a folder, so a directory name
		// also returns here.
		if (!File.Exists(name)) { return; }
		
		File.Delete(name);
	 }
     
    public void RenameObject(string srcName, string dstName)
    {
        File.Move(srcName, dstName);
    }
	 

     public SynchObjectInfo[] ListObjects(string prefix, string marker = null, 
                                          bool exactMatch = true, int maxKeys = -1)
     {
        // TraverseTree returns every file below the prefix's folder whose top-level entry starts
        // with the prefix's last segment; a missing folder makes it throw ArgumentException, which
        // propagates from here.
        string[] files = TraverseTree(prefix, SearchOption.AllDirectories);
        
        SynchObjectInfo[] infos = new SynchObjectInfo[files.Length];
        FileInfo fi;
                
        for (int i = 0; i < files.Length; i++) {
            try {
                fi = new FileInfo(files[i]);
                infos[i] = new SynchObjectInfo(files[i], fi.Length, fi.LastWriteTimeUtc, null, 
                                               SynchObjectInfo.InfoType.Size |
                                               SynchObjectInfo.InfoType.LastModified);
            } catch (Exception) {
                // A file that vanished or cannot be read between listing and lookup still gets a
                // name-only entry, so infos keeps one element per path, in the same order.
                infos[i] = new SynchObjectInfo(files[i]);
            }
        }

        return infos;
    }

    public void AddObjectChangeNotification(string prefix)
    {
        if (!Directory.Exists(prefix)) {
            Directory.CreateDirectory(prefix);
        }

        FileSystemWatcher fsWatch = new FileSystemWatcher(prefix);
        fsWatch.InternalBufferSize = 65536;
        // With FileName in its filter this watcher reports file creates, deletes and renames; the
        // second watcher uses DirectoryName for folders, and OnDirChanged acts only on deletes.
        fsWatch.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Attributes | NotifyFilters.LastWrite;
        fsWatch.Changed += OnFsChanged;
        fsWatch.Created += OnFsChanged;
        fsWatch.Deleted += OnFsChanged;
        fsWatch.Renamed += OnFsRenamed;
        fsWatchers[prefix.ToLower()] = fsWatch;

        fsWatch.IncludeSubdirectories = true;
        fsWatch.EnableRaisingEvents = true;

        FileSystemWatcher dirWatch = new FileSystemWatcher(prefix);
        dirWatch.InternalBufferSize = 65536;
        dirWatch.NotifyFilter = NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
        dirWatch.Changed += OnDirChanged;
        dirWatch.Created += OnDirChanged;
        dirWatch.Deleted += OnDirChanged;
        dirWatch.Renamed += OnDirRenamed;
        dirWatchers[prefix.ToLower()] = dirWatch;

        dirWatch.IncludeSubdirectories = true;
        dirWatch.EnableRaisingEvents = true;

        workSignal.Set();
    }

    public void RemoveObjectChangeNotification(string prefix)
    {
        // A prefix that was never added makes the dictionary indexer throw KeyNotFoundException;
        // the key is lower-cased as in AddObjectChangeNotification, and events are switched off
        // before each watcher is disposed.
        fsWatchers[prefix.ToLower()].EnableRaisingEvents = false;
        fsWatchers[prefix.ToLower()].Dispose();
        fsWatchers.Remove(prefix.ToLower());

        dirWatchers[prefix.ToLower()].EnableRaisingEvents = false;
        dirWatchers[prefix.ToLower()].Dispose();
        dirWatchers.Remove(prefix.ToLower());
    }

     public event ObjectChangedHandler Changed
     {
         add
         {
             // Before the first handler the field is null and cannot be locked, so that case
             // assigns directly; afterwards the current delegate instance serves as the lock.
             // Removing with no handlers is a no-op.
             if (changedEventHandlers == null)
             {
                changedEventHandlers += value;
                return;
             }
             lock(changedEventHandlers)
             {
                changedEventHandlers += value;
             }
         }
         remove
         {
             if (changedEventHandlers == null)
             {
                return;
             }
             lock(changedEventHandlers)
             {
                changedEventHandlers -= value;
             }
         }
     }
     
     public event ObjectRenamedHandler Renamed
     {
         add
         {
             if (renamedEventHandlers == null)
             {
                 renamedEventHandlers += value;
                 return;
             }
             lock (renamedEventHandlers)
             {
                 renamedEventHandlers += value;
             }
         }
         remove
         {
             if (renamedEventHandlers == null)
             {
                 return;
             }
             lock (renamedEventHandlers)
             {
                 renamedEventHandlers -= value;
             }
         }
     }
     
     public event ObjectsModifiedHandler ObjectsModified
     {
        add
        {
            if (modifiedEventHandlers == null)
            {
                modifiedEventHandlers += value;
                return;
            }
            lock(modifiedEventHandlers)
            {
                modifiedEventHandlers += value;
            }
        }
        remove
        {
            if (modifiedEventHandlers == null)
            {
                return;
            }
            lock(modifiedEventHandlers)
            {
                modifiedEventHandlers -= value;
            }
        }
     }
	#endregion

    #region Private Members

    void OnFsChanged(object sender, FileSystemEventArgs e)
    {
        OnFsChanged(e.ChangeType, e.FullPath);
    }

    void OnDirChanged(object sender, FileSystemEventArgs e)
    {
        OnDirChanged(e.ChangeType, e.FullPath);
    }

    void OnFsChanged(WatcherChangeTypes type, string path)
    {
        ObjectChangedHandler onChanged = changedEventHandlers;
        // only handle file created / modified / deleted, not directory
        ObjectChangeType changeType = ObjectChangeType.Modified;
        bool doOnChanged = true;
        // Created and Changed both map to Modified, so listeners see a new file and a rewritten
        // one the same way; any other change type raises nothing.
        switch (type) {
            case WatcherChangeTypes.Created:
            case WatcherChangeTypes.Changed:
                changeType = ObjectChangeType.Modified;
                break;

            case WatcherChangeTypes.Deleted:
                changeType = ObjectChangeType.Deleted;
                break;

            default:
                doOnChanged = false;
                break;
        }

        if (doOnChanged && onChanged != null) {
            onChanged(this, new SynchObjectInfo(path), changeType);
        }
    }

    void OnDirChanged(WatcherChangeTypes type, string path)
    {
        ObjectChangedHandler onChanged = changedEventHandlers;

        // handle directory deleted only, not file
        if (type == WatcherChangeTypes.Deleted && onChanged != null) {
            // The isDir flag lets listeners tell a removed folder from a removed file at the same
            // path.
            SynchObjectInfo info = new SynchObjectInfo(path);
            info.isDir = true;
            onChanged(this, info, ObjectChangeType.Deleted);
        }
    }

    void OnFsRenamed(object sender, RenamedEventArgs e)
    {
        ObjectRenamedHandler onRenamed = renamedEventHandlers;

        if (onRenamed == null) {
            return;
        }
        onRenamed(this,
                  new SynchObjectInfo(e.FullPath), 
                  new SynchObjectInfo(e.OldFullPath));
    }

    void OnDirRenamed(object sender, RenamedEventArgs e)
    {
        ObjectRenamedHandler onRenamed = renamedEventHandlers;
        if (onRenamed == null) {
            return;
        }
        // A folder rename raises one Renamed per file now inside it: the walk gets a trailing
        // separator so TraverseTree uses "*", and each old path swaps the new folder prefix for
        // the old one, so renaming C:\a to C:\b reports C:\b\x\f.txt with old path C:\a\x\f.txt.
        // An empty folder raises nothing.
        string[] paths = TraverseTree(e.FullPath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? e.FullPath : e.FullPath + Path.DirectorySeparatorChar, 
                                      SearchOption.AllDirectories);
        foreach (string newPath in paths) {
            string oldPath = e.OldFullPath + newPath.Substring(e.FullPath.Length);
            
            onRenamed(this,
                      new SynchObjectInfo(newPath),
                      new SynchObjectInfo(oldPath));
        }
    }

    protected void SyncThread()
    {
    }

    /// <summary>
    /// Returns the MD5 of the whole file as 32 lowercase hex characters; the file opens with read
    /// sharing only, so this fails while another process has it open for writing.
    /// </summary>
    protected string GetMD5HashFromFile(string fileName)
    {
        byte[] retVal;
        using (var file = new System.IO.FileStream(fileName, FileMode.Open, FileAccess.Read))
        using (MD5 md5 = new MD5CryptoServiceProvider()) {
            retVal = md5.ComputeHash(file);
        }

        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < retVal.Length; i++) {
            sb.Append(retVal[i].ToString("x2"));
        }
        return sb.ToString();
    }

    public NameValueCollection GetContextInformation()
    {
        return new NameValueCollection();
    }

    public void SetContextInformation(NameValueCollection coll)
    {}

    public static string[] TraverseTree(string prefix, SearchOption searchOption)
    {	
        // The prefix is split at its last separator: the folder part is where the walk starts and
        // the rest becomes a name pattern, so "C:\d\re" searches C:\d for "re*", while "C:\d\"
        // yields "*" and lists everything.
        string pattern = Path.GetFileName(prefix) + '*';
        prefix = prefix.Substring(0, prefix.LastIndexOf(Path.DirectorySeparatorChar) + 1);

        List<string> files = new List<string>(1000);
        Stack<string> stack = new Stack<string>(20);
        if (!Directory.Exists(prefix)) {
            throw new ArgumentException();
        }

        // Folders are walked depth first with an explicit stack, so deep trees don't deepen the
        // call stack; the result is in stack order, not sorted.
        stack.Push(prefix);

        while (stack.Count > 0) {
            string dir = stack.Pop();
            string[] subdirs = null;
            try {
                if (searchOption == SearchOption.AllDirectories) {
                    subdirs = Directory.GetDirectories(dir, pattern);
                }
            } catch (UnauthorizedAccessException e) {
                Console.WriteLine(e.Message);
                continue;
            } catch (DirectoryNotFoundException e) {
                Console.WriteLine(e.Message);
                continue;
            }

            string[] paths = null;
            try {
                paths = Directory.GetFiles(dir, pattern);
            } catch (UnauthorizedAccessException e)  {
                Console.WriteLine(e.Message);
                continue;
            } catch (DirectoryNotFoundException e) {
                Console.WriteLine(e.Message);
                continue;
            }

            try
            {
                foreach (string file in paths)
                    files.Add(file);

                foreach (string subdir in subdirs)
                    stack.Push(subdir);
            }
            catch
            {
                // ignore, inaccessible file
            }
            // The pattern filters only the starting folder; after that it is "*", so everything
            // inside a matched subfolder is listed. With "C:\d\re", C:\d\report.txt and every file
            // under C:\d\rec\ are returned, but not C:\d\x.txt.
            pattern = @"*";
        }

        return files.ToArray();
    }
    
    public bool IsCaseSensitive
    {
        get
        {
            return false;
        }
    }

    #endregion
}

// reports upload & download statistics
public class MonitoredStream : Stream
{
    /// <summary>
    /// stats may be null, and then calls are only forwarded. Close is not overridden, so closing
    /// the wrapper leaves underlyingStream open and owned by the caller.
    /// </summary>
    public CloudStatistics stats;
    public Stream underlyingStream;

    public MonitoredStream(Stream underlyingStream, CloudStatistics stats)
    {
        this.stats = stats;
        this.underlyingStream = underlyingStream;
    }

    public override int Read(byte[] array, int offset, int count)
    {
        // The count actually returned, 0 at end of stream, goes to RemoveWrite; Write passes the
        // requested count to RemoveRead only after the underlying write returns.
        int cntRead = underlyingStream.Read(array, offset, count);
        if (stats != null) {
            stats.RemoveWrite(cntRead);
        }
        return cntRead;
    }

    public override void Write(byte[] array, int offset, int count)
    {
        underlyingStream.Write(array, offset, count);
        if (stats != null) {
            stats.RemoveRead(count);
        }
    }

    public override void SetLength(long value)
    {
        underlyingStream.SetLength(value);
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        return underlyingStream.Seek(offset, origin);
    }

    public override long Position
    {
        get { return underlyingStream.Position; }
        set { underlyingStream.Position = value; }
    }

    public override long Length
    {
        get { return underlyingStream.Length; }
    }

    public override void Flush()
    {
        underlyingStream.Flush();
    }

    public override bool CanWrite
    {
        get { return underlyingStream.CanWrite; }
    }
    public override bool CanRead
    {
        get { return underlyingStream.CanRead; }
    }
    public override bool CanSeek
    {
        get { return underlyingStream.CanSeek; }
    }
}

public class PatchStream : Stream
{
    /// <summary>
    /// Reads come only from differ.NextPatchPart, so the patched output is produced forward-only;
    /// writing, seeking, flushing, length and position all throw NotSupportedException.
    /// </summary>
    private Differ differ;

    public PatchStream(Stream baseStream, Stream diffStream)
    {
        this.differ = new Differ(baseStream, diffStream);
    }

    public override int Read(byte[] array, int offset, int count)
    {
        return differ.NextPatchPart(array, offset, count);
    }

    public override void Close()
    {
        differ.CloseStreams();
        base.Close();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    public override void Flush()
    {
        throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    public override bool CanRead
    {
        get { return true; }
    }

    public override bool CanSeek
    {
        get { return false; }
    }

    public override bool CanWrite
    {
        get { return false; }
    }

    public override long Position
    {
        get { throw new NotSupportedException(); }
        set { throw new NotSupportedException(); }
    }

    public override long Length
    {
        get { throw new NotSupportedException(); }
    }
}
