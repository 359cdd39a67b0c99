using System;
using System.Collections.Specialized;
using System.IO;

public class StoredObject
{
    public string key;
	public string metadata;
    public DateTime lastModified;
    public string eTag;
    public long size;
	public byte[] sha1;

    public StoredObject(string key, DateTime lastModified, string eTag, long size)
    {
        this.key = key;
        this.metadata = metadata;
        this.lastModified = lastModified;
        this.eTag = eTag;
        this.size = size;
    }

	/// <summary>
	/// This overload sets no eTag or size, so they stay null and 0. Callers must not treat size 0
	/// from it as an empty object.
	/// </summary>
	public StoredObject(string key, DateTime lastModified, byte[] sha1)
	{
		this.key = key;
		this.lastModified = lastModified;
		this.sha1 = sha1;
	}
}

[Newtonsoft.Json.JsonObject]
public class SynchObjectInfo
{
    /// <summary>
    /// These are bit flags, so each new member must be a fresh power of two (8, 16, …) so it can
    /// combine with the others.
    /// </summary>
    public enum InfoType
    {
        None         = 0,
        Size         = 1,
        LastModified = 2,
        Md5          = 4,
        Name         = 8,
        All          = Size | LastModified | Md5
    }

    public string name;
    public bool isDir;

    // size, lastModified and md5 may be filled based on InfoType
    public long size;
    public DateTime lastModified;
    public string md5;

    /// <summary>
    /// Excluded from JSON, so flags is always 0 after deserialization. Only the copy constructor
    /// carries it over.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public byte flags;


    // The type(s) of information filled in
    public InfoType infoTypeMask;
	
	/// <summary>
	/// A parameterless constructor lets Newtonsoft.Json create an instance before filling its
	/// public fields.
	/// </summary>
	public SynchObjectInfo()
	{
		infoTypeMask = InfoType.None;
	}

	public SynchObjectInfo(string name)
	{
		this.name = name;
		infoTypeMask = InfoType.None;
	}

	public SynchObjectInfo(
		string name,
		long size,
		DateTime lastModified,
		string md5,
		InfoType infoTypeMask)
		: this(name)
    {
		// The chained constructor has already set the mask to None, so this assignment replaces
		// it. Masks combine with |; for example, Size | Md5 = 5 fills size and md5 but leaves
		// lastModified unset.
		this.infoTypeMask = infoTypeMask;

		// Each InfoType value is a single bit, so testing against zero here gives the same result
		// as the equality tests below. A field whose bit is missing from the mask keeps its
		// default: size 0, lastModified DateTime.MinValue, md5 null.
		if ((infoTypeMask & InfoType.Size) != 0)
        {
            this.size = size;
        }

        if ((infoTypeMask & InfoType.LastModified) == InfoType.LastModified)
        {
            this.lastModified = lastModified;
        }

        if ((infoTypeMask & InfoType.Md5) == InfoType.Md5)
        {
            this.md5 = md5;
        }
    }

	/// <summary>
	/// This is a field-by-field copy, and other must not be null. md5 and name are immutable
	/// strings, so sharing them is harmless.
	/// </summary>
	public SynchObjectInfo(SynchObjectInfo other)
	{
		this.name = other.name;
		this.isDir = other.isDir;
		this.size = other.size;
		this.lastModified = other.lastModified;
		this.md5 = other.md5;
		this.flags = other.flags;
		this.infoTypeMask = other.infoTypeMask;
	}
}

public enum ObjectChangeType
{
	Created,
	Modified,
	Deleted,
	Renamed
}

/// <summary>
/// Listeners receive the affected object's info and the kind of change. Renames use the separate
/// handler below, which carries both the new and the old info.
/// </summary>
public delegate void ObjectChangedHandler(object source, SynchObjectInfo objectInfo, ObjectChangeType changeType);
public delegate void ObjectRenamedHandler(object source, SynchObjectInfo newObjectInfo, SynchObjectInfo oldObjectInfo);
/// <summary>
/// Reports a batch of objects in a single call instead of one event per object.
/// </summary>
public delegate void ObjectsModifiedHandler(object source, SynchObjectInfo[] modifiedObjects);

public interface ICloudProgressUpdate
{
	void DownloadProgressUpdate(long percent);
	void UploadProgressUpdate(long percent);
	void ProgressUpdate(long percent);
	void LogStuff(string line);
	void SetCurrentDetailedAction(string action, int type);
	void NotifyExecutorEnded(string executorType);
	void Working(bool working);
}

public interface IObjectStorage
{
    /// <summary>
    /// Upload an object to the storage.
    /// </summary>
    /// <param name="name">Name of the object.</param>
    /// <param name="data">The data stream to upload.</param>
    /// <param name="metadata">Metadata to store with the object.</param>
    /// <param name="cancelContext">Object that allows cancel of the put request from another thread.</param>
	/// <param name="attributes">File attributes of the object.</param>
    void PutObject(string name, Stream data, NameValueCollection metadata = null);
	void PutObject(string name, Stream data, NameValueCollection metadata, ref CancelContext cancelContext);
	void PutObject(string name, Stream data, NameValueCollection metadata, ref CancelContext cancelContext, FileAttributes attributes);

    /// <summary>
    /// Retrieve an object from the storage.
    /// </summary>
    /// <param name="name">Name of the object.</param>
    /// <param name="data">Stream object where retrieved data will be stored.</param>
	/// <param name="metadata">Metadata of retrieved object.</param>
	/// <param name="attributes">File attributes of retrieved object.</param>
    void GetObject(string name, out Stream data);
	void GetObject(string name, out Stream data, out NameValueCollection metadata);
	/// <summary>
	/// RenameObject is a separate interface member. It takes the source and destination object
	/// names.
	/// </summary>
	void GetObject(string name, out Stream data, out NameValueCollection metadata, out FileAttributes attributes);	void RenameObject(string srcName, string dstName);
    /// <summary>
    /// Get a stream object for this provider (e.g. to write a large file)
    /// </summary>
    /// <param name="name">Name of the object</param>
    Stream CreateObjectStream(string name);
    /// <summary>
    /// Delete an object from the storage.
    /// </summary>
    /// <param name="name">Name of the object.</param>
    /// <param name="isDir">Whether the object is a directory.</param>
    void DeleteObject(string name, bool isDir = false);

    /// <summary>
    /// List the objects in the storage.
    /// </summary>
    /// <param name="namePrefix">Name prefix to match.</param>
    /// <param name="marker">Key name to begin listing after (exclusive).</param>
	/// <param name="exactMatch">Prefix is full word or just start of key</param>
	/// <param name="maxKeys">Maximum number of objects to return.</param>
    SynchObjectInfo[] ListObjects(
        string namePrefix,
        string marker = null,
		bool exactMatch = true,
        int maxKeys = -1);

	/// <summary>
	/// Get single object info
	/// </summary>
	/// <param name="name">Name of the object</param>
	/// <param name="infoTypeMask">The type(s) of information to fill in.</param>
	SynchObjectInfo GetObjectInformation(string name, SynchObjectInfo.InfoType infoTypeMask);

    /// <summary>
    /// Add a path name prefix to the filter (for soft path-conditions only)
    /// Should it support multiple filters, each provider will listen to include filter matches
    /// </summary>
    /// <param name="namePrefixFilter">Path prefix to watch.</param>
    void AddObjectChangeNotification(string namePrefixFilter);

    /// <summary>
    /// Delete a path name prefix from the filter (for soft path-conditions only)
    /// </summary>
    /// <param name="namePrefixFilter">Path prefix to watch.</param>
    void RemoveObjectChangeNotification(string namePrefixFilter);
	/// <summary>
	/// Get a specific NameValueCollection to load as custom context. Can be used for Box & Dropbox so each account will have a specific backup path.
	/// </summary>
	NameValueCollection GetContextInformation();
	/// <summary>
	/// Set a specific NameValueCollection as custom context. Can be used for Box & Dropbox so each account will have a specific backup path.
	/// </summary>
	/// <param name="coll"></param>
	void SetContextInformation(NameValueCollection coll);
    /// <summary>
    /// Callers comparing names from this storage should use ordinal or case-insensitive matching
    /// according to this value.
    /// </summary>
    bool IsCaseSensitive
    {
        get;
    }
    event ObjectChangedHandler Changed;
    event ObjectRenamedHandler Renamed;
    event ObjectsModifiedHandler ObjectsModified;
}
