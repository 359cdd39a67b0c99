using System;
using System.IO;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

using Ionic.Zip;
using Amazon.S3;
using Amazon.S3.Model;

/// <summary>
/// This is a SafeBox backend implemented on top of the RawStorage Amazon S3 backend.
/// This backend supports versioning and encryption. In addition to that, it implements
/// delta-file-sync to make synch efficient.
/// </summary>
public class SafeBoxStorage : SafeBoxRawStorage
{
    // The SafeBox implementation is on top of the S3 RawStorage backend, with
    // the following rules:
    // - All names are prefixed with a storage prefix.
    // - Each "file" consists of one or more S3 objects.
    // - At least one of these is the "datafile", containing the data of a specific version of the file.
    // - Optionally, a difference file is in place. This contains a diff against a datafile.
    // - Finally, a signature file is in place, used to generate diffs against the data.
    // - Each of these file types are implemented as S3 objects with their metadata encoded in the object name.
    // - Most or all operations work by matching the object name prefix.
    // - Deleted files are marked with a flag in the names of their objects.

    // Design goals:
    // - Reduce the total amount of traffic during versioning upload. This is achieved by uploading diff files.

    # region Private Members
    private readonly byte FILE_OBJECT_FLAGS_STANDARD = 6;
    // Every file object's name starts with this prefix.
    public const string FILE_PREFIX = "%(fs)";
    // The account key objects: FILE_NAME is written by CreateEncryptionFile, FILE_NAME_NEW is read first.
    public const string FILE_NAME = "%(key)";
    public const string FILE_NAME_NEW = "%(newkey)";
    public const string SIGNATURE_MARKER = "application/x-safebox-signature";
    public const string DECRYPT_ERROR = "The data could not be decrypted.";
	
    private System.Random rnd = new System.Random((int)DateTime.Now.Ticks);
    private byte[] m_encryptionkey = null;
    private static string obfuscation = "im4UifmCjiI5sOVZJUND319gL4P0q2Ow";
    private static string obfuscationIV = "0e3#KeD&L&BetoNYLJHY9u@ZBBO7j22R";
    private string m_password = null;
    private bool passwordIsHashed = false;
    private ObjectChangedHandler m_ObjectChanged = null;
    private ObjectRenamedHandler m_ObjectRenamed = null;
    private Stream fileRead;
    public Dictionary<string, byte[]> hashes = new Dictionary<string, byte[]>(30);

    /// <summary>
    /// The constructor for the SafeBox backend.
    /// </summary>
    public SafeBoxStorage()
    {
        // Register to be a filter so we can remove signature objects and metadata
        base.Changed += new ObjectChangedHandler(ObjectChangedFilter);
        base.Renamed += new ObjectRenamedHandler(ObjectRenamedFilter);
        // Register to be a filter so we can remove signature objects and metadata
        this.ObjectsModified += new ObjectsModifiedHandler(ObjectsModifiedFilter);
    }
    #endregion

    # region Public Methods

    public bool Login(string username, string password, string server, LoginOptions loginOptions = LoginOptions.None)
    {
        bool returnValue = base.Login(username, password, server);
        if ((loginOptions & LoginOptions.PasswordIsMD5) == LoginOptions.PasswordIsMD5)
            this.passwordIsHashed = true;
        return returnValue;
    }

    public void LoginFromServer(string username, string password, string awsAccessKeyId, string awsSecretAccessKeyId, string bucket, long storageQuota, long usedQuota, byte[] encryptionKey, string AUTH_SERV_ADDRESS)
    {
        this.passwordIsHashed = true;
        m_encryptionkey = encryptionKey;
        m_password = ByteArrayToHex(encryptionKey);
        LoginFromServer(username, password, awsAccessKeyId, awsSecretAccessKeyId, bucket, storageQuota, usedQuota, AUTH_SERV_ADDRESS);
    }

    /// <summary>
    /// This only loads the key, and doesn't create it in case it's missing.
    /// This is because this method only creates a part of the storage and ignores
    /// the other parts
    /// </summary>
    public void LoadEncryptionKey()
    {
        m_encryptionkey = null;
        try
        {
            RijndaelManaged cipher = new RijndaelManaged();
            cipher.Padding = PaddingMode.Zeros;
            cipher.KeySize = 128;
            // The initial vector is 32 bytes, so the block is 256 bits, as in CreateEncryptionFile.
            cipher.BlockSize = 256;

            string obfuscationSalt = SafeBoxStorage.obfuscation;
            string obfuscationInitialVector = SafeBoxStorage.obfuscationIV;
            byte[] saltBytes = ASCIIEncoding.ASCII.GetBytes(obfuscationSalt);
            byte[] ivBytes = ASCIIEncoding.ASCII.GetBytes(obfuscationInitialVector);
            PasswordDeriveBytes pdb = new PasswordDeriveBytes(this.passwordIsHashed ? password : ComputeMD5(password), saltBytes);
            byte[] keyBytes = pdb.GetBytes(cipher.KeySize / 8);

            try
            {
                Stream fileReadStream = null;
                base.GetObject(FILE_NAME_NEW, out fileReadStream);
                byte[] buf = new byte[256];
                int len = fileReadStream.Read(buf, 0, buf.Length);
                fileReadStream.Close();
                byte[] passwordEncryptedKey = new byte[len];
                Buffer.BlockCopy(buf, 0, passwordEncryptedKey, 0, len);
                m_encryptionkey = SafeBoxStorage.CryptUtils.Decrypt(passwordEncryptedKey, keyBytes);
            }
            catch
            {
                // Fall back to the other key file
                m_encryptionkey = null;
                Stream fileReadStream = null;
                base.GetObject(FILE_NAME, out fileReadStream);
                CryptoStream aesDecrypt = new CryptoStream(
                    fileReadStream,
                    cipher.CreateDecryptor(keyBytes, ivBytes),
                    CryptoStreamMode.Read);

                //Decrypt actual filekey
                m_encryptionkey = new byte[16];

                aesDecrypt.Read(m_encryptionkey, 0, m_encryptionkey.Length);
                aesDecrypt.Close();

                fileReadStream.Close();
            }
        }
        catch (Exception)
        {
            // Without the key nothing can be encrypted or read, so the caller must know.
            throw;
        }
        if (m_encryptionkey != null)
        {
            m_password = ByteArrayToHex(m_encryptionkey);
        }
    }
    #endregion

    #region Implement SDK-specific API
    /// <summary>
    /// Implements the Changed event by inserting a wrapper. This is used to filter all files and
    /// only report objects that are actual files as opposed to signature files.
    /// </summary>
    public override event ObjectChangedHandler Changed
    {
        add
        {
            if (m_ObjectChanged == null)
                m_ObjectChanged += value;
            else
                lock (m_ObjectChanged)
                    m_ObjectChanged += value;
        }
        remove
        {
            if (m_ObjectChanged == null)
                return;
            lock (m_ObjectChanged)
                m_ObjectChanged -= value;
        }
    }

    /// <summary>
    /// Implements the Renamed event by inserting a wrapper. This is used to filter all files and
    /// only report objects that are actual files as opposed to signature files.
    /// </summary>
    public override event ObjectRenamedHandler Renamed
    {
        add
        {
            if (m_ObjectRenamed == null)
                m_ObjectRenamed += value;
            else
                lock (m_ObjectRenamed)
                    m_ObjectRenamed += value;
        }
        remove
        {
            if (m_ObjectRenamed == null)
                return;
            lock (m_ObjectRenamed)
                m_ObjectRenamed -= value;
        }
    }

    /// <summary>
    /// Reports the latest non-deleted, non-signature version of each modified file as changed.
    /// </summary>
    public void ObjectsModifiedFilter(object source, SynchObjectInfo[] modifiedObjects)
    {
        string objectName;
        ComponentType objectType;
        DateTime objectTimestamp;
        byte[] objectMD5, objectId, objectRefId;
        byte objectFlags;
        long size;
        FileAttributes attributes;

        Dictionary<string, SynchObjectInfo> latestObjects = new Dictionary<string, SynchObjectInfo>();
        foreach (SynchObjectInfo info in modifiedObjects)
        {
            try
            {
                if (!info.name.StartsWith(FILE_PREFIX))
                    continue;

                ParseComponentName(info.name, out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out attributes);

                if (objectType == ComponentType.ObjectSignature)
                    continue;
                if ((objectFlags & (byte)ObjectFlags.Deleted) != 0)
                    continue;

                SynchObjectInfo filtered = new SynchObjectInfo(info);
                filtered.name = objectName.Substring(FILE_PREFIX.Length);
                filtered.md5 = ByteArrayToHex(objectMD5);
                filtered.infoTypeMask = SynchObjectInfo.InfoType.Md5;
                // Compared below to keep the newest version of each file.
                filtered.lastModified = objectTimestamp;

                if (!latestObjects.ContainsKey(objectName))
                    latestObjects.Add(objectName, filtered);
                else if (DateTime.Compare(objectTimestamp, latestObjects[objectName].lastModified) > 0)
                    latestObjects[objectName] = filtered;
            }
            catch (Exception)
            {
            }
        }

        foreach (SynchObjectInfo info in latestObjects.Values)
        {
            ObjectChangedHandler handler = m_ObjectChanged;
            if (handler != null)
                handler(source, info, ObjectChangeType.Modified);
        }
    }

    /// <summary>
    /// Forwards changes of non-deleted, non-signature objects with their metadata removed from the name.
    /// </summary>
    public void ObjectChangedFilter(object source, SynchObjectInfo objectInfo, ObjectChangeType changeType)
    {
        string objectName;
        ComponentType objectType;
        DateTime objectTimestamp;
        byte[] objectMD5, objectId, objectRefId;
        byte objectFlags;
        long size;
        FileAttributes attributes;

        ParseComponentName(objectInfo.name, out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out attributes);

        if (objectType == ComponentType.ObjectSignature)
            return;
        if ((objectFlags & (byte)ObjectFlags.Deleted) != 0)
            return;

        objectInfo.name = objectName;
        objectInfo.md5 = ByteArrayToHex(objectMD5);
        objectInfo.infoTypeMask = SynchObjectInfo.InfoType.Md5;

        ObjectChangedHandler handler = m_ObjectChanged;
        if (handler != null)
            handler(source, objectInfo, changeType);
    }

    /// <summary>
    /// Forwards renames of non-signature objects with their metadata removed from the names.
    /// </summary>
    public void ObjectRenamedFilter(object source, SynchObjectInfo newObjectInfo, SynchObjectInfo oldObjectInfo)
    {
        string objectName;
        ComponentType objectType;
        DateTime objectTimestamp;
        byte[] objectMD5, objectId, objectRefId;
        byte objectFlags;
        long size;
        FileAttributes attributes;

        ParseComponentName(newObjectInfo.name, out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out attributes);

        if (objectType == ComponentType.ObjectSignature)
            return;

        newObjectInfo.name = objectName;
        newObjectInfo.md5 = ByteArrayToHex(objectMD5);
        newObjectInfo.infoTypeMask = SynchObjectInfo.InfoType.Md5;

        ParseComponentName(oldObjectInfo.name, out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out attributes);

        oldObjectInfo.name = objectName;
        oldObjectInfo.md5 = ByteArrayToHex(objectMD5);
        oldObjectInfo.infoTypeMask = SynchObjectInfo.InfoType.Md5;

        ObjectRenamedHandler handler = m_ObjectRenamed;
        if (handler != null)
            handler(source, newObjectInfo, oldObjectInfo);
    }

    /// <summary>
    /// Lists all versions of a specified object.
    /// </summary>
    /// <param name="key">The object key</param>
    /// <returns>A list of version entries for the specified object</returns>
    public List<VersionedObject> ListVersions(string key)
    {
        // Add name filtering - internal objects should get the storage prefix
        key = FILE_PREFIX + key;

        // List all objects with this prefix. If there are several versions
        // there may be many. We are only going to keep track of the original files.
        SynchObjectInfo[] objects = base.ListObjects(key + ".{");

        // Iterate the list and only keep files
        List<VersionedObject> objectList = new List<VersionedObject>(objects.Length/2);

        // Iterate again, this time keep track of individual versions for each file
        List<VersionedObject> completeVersionList = new List<VersionedObject>(objects.Length/2);

        for (int i = 0; i < objects.Length; i++)
        {
            // Parse this object to split our fine options into fields
            string objectName;
            ComponentType objectType;
            byte objectFlags;
            DateTime objectTimestamp;
            byte[] objectMD5;
            byte[] objectId;
            byte[] objectRefId;
            long size;
            FileAttributes objectAttributes;

            ParseComponentName(objects[i].name, out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out objectAttributes);

            // Make an attributes struct with all this info
            VersionedObject attributes = null;
            if (objects[i] is SafeBoxRawStorageObject)
            {
                attributes = new VersionedObject(
                objectName.Substring(FILE_PREFIX.Length),
                objectType,
                objectFlags,
                objectTimestamp,
                objectMD5,
                objectId,
                objectRefId,
                i,
                size);
            }
            else
            {
                attributes = new VersionedObject(
                objectName.Substring(FILE_PREFIX.Length),
                objectType,
                objectFlags,
                objectTimestamp,
                objectMD5,
                objectId,
                objectRefId,
                i,
                0);
            }

            if (attributes.type == ComponentType.ObjectSignature)
            {
                completeVersionList.Add(attributes);
            }

            // Add to the historyless list and to the history list
            else
            {
                completeVersionList.Add(attributes);
                objectList.Add(attributes);
            }
        }

        // Drop nonstandard components (signature, difference and so forth) since
        // they are management components and should be transparent to API users.
        objectList.RemoveAll(delegate(VersionedObject a) {
            return a.type == ComponentType.ObjectSignature;
        });
        return objectList;
    }

    public SynchObjectInfo[] ListObjectsEx(string prefix, string marker = null, bool exactMatch = false, bool alsoListDeleted = false, int maxKeys = -1)
    {
		// Add name filtering - internal objects should get the storage prefix
		prefix = FILE_PREFIX + prefix;

		// List all objects with this prefix. If there are several versions
		// there may be many. We are only going to keep track of the original files.
		SynchObjectInfo[] objects = base.ListObjects(prefix, (marker == null) ? null : FILE_PREFIX + marker, exactMatch, maxKeys);

		// Iterate the list and only keep files
		List<VersionedObject> objectList = new List<VersionedObject>(objects.Length/2);

		// Iterate again, this time keep track of individual versions for each file
		List<VersionedObject> completeVersionList = new List<VersionedObject>(objects.Length/2);

		// Signatures are kept apart
		List<VersionedObject> signatureList = new List<VersionedObject>(objects.Length/2);

        for (int i = 0; i < objects.Length; i++)
        {
            // Parse this object to split our fine options into fields
            string objectName;
            ComponentType objectType;
            byte objectFlags;
            DateTime objectTimestamp;
            byte[] objectMD5;
            byte[] objectId;
            byte[] objectRefId;
            long size;
            FileAttributes objectAttributes;

            try
            {
                ParseComponentName(objects[i].name, out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out objectAttributes);
            } catch(Exception)
            {
                // This object is not a valid safebox construct
                continue;
            }
            // Make an attributes struct with all this info
            VersionedObject attributes = null;


            // Only include non-deleted-files if we want
            if (alsoListDeleted || (objectFlags & (byte)ObjectFlags.Deleted) == 0)
            {
                if (objects[i] is SafeBoxRawStorageObject)
                {
                    attributes = new VersionedObject(
                    objectName,
                    objectType,
                    objectFlags,
                    objectTimestamp,
                    objectMD5,
                    objectId,
                    objectRefId,
                    i,
                    size);
                }
                else
                {
                    attributes = new VersionedObject(
                    objectName,
                    objectType,
                    objectFlags,
                    objectTimestamp,
                    objectMD5,
                    objectId,
                    objectRefId,
                    i,
                    0);
                }

                if (attributes.type == ComponentType.ObjectSignature)
                {
                    signatureList.Add(attributes);
                }
                else
                {
                    completeVersionList.Add(attributes);

                    int duplicateIndex = -1;
                    for (int j = 0; j < objectList.Count; j++)
                    {
                        if (objectList[j].name == attributes.name)
                        {
                            duplicateIndex = j;
                            break;
                        }
                    }

                    if (duplicateIndex == -1)
                        objectList.Add(attributes);
                    else
                    {
                        if (DateTime.Compare(attributes.timestamp, objectList[duplicateIndex].timestamp) > 0)
                            objectList[duplicateIndex] = attributes;
                    }
                }
            }

        }
        foreach (VersionedObject vo in objectList)
        {
            if (vo.type == ComponentType.ObjectDifference)
            {
                foreach (VersionedObject cvo in completeVersionList)
                {
                    if (cvo.type == ComponentType.ObjectData)
                    {
                        if (ByteArrayCompare(cvo.id, vo.refId))
                        {
                            vo.size += cvo.size;
                        }
                    }
                }
            }
        }
        // Drop nonstandard components (signature, difference and so forth) since
        // they are management components and should be transparent to API users.
        objectList.RemoveAll(delegate(VersionedObject a) {
            return a.type == ComponentType.ObjectSignature;
        });

        List<SynchObjectInfo> returnList = new List<SynchObjectInfo>(objectList.Count);
        foreach (VersionedObject vo in objectList)
        {
            SynchObjectInfo info = new SynchObjectInfo(vo.name.Substring(FILE_PREFIX.Length));
            returnList.Add(info);
        }
        return returnList.ToArray();
    }

    public override SynchObjectInfo[] ListObjects(string prefix, string marker = null, bool exactMatch = true, int maxKeys = -1)
    {
        return ListObjectsEx(prefix, marker, exactMatch, false, maxKeys);
    }

    /// <summary>
    /// Lists the files under a prefix that are marked as deleted.
    /// </summary>
    public SynchObjectInfo[] ListDeleted(string prefix)
    {
        prefix = FILE_PREFIX + prefix;

        SynchObjectInfo[] objects = base.ListObjects(prefix);

        // Iterate the list and only keep files
        List<VersionedObject> objectList = new List<VersionedObject>(objects.Length / 2);

        // Signatures are kept apart
        List<VersionedObject> signatureList = new List<VersionedObject>(objects.Length / 2);

        for (int i = 0; i < objects.Length; i++)
        {
            string objectName;
            ComponentType objectType;
            byte objectFlags;
            DateTime objectTimestamp;
            byte[] objectMD5;
            byte[] objectId;
            byte[] objectRefId;
            long size;
            FileAttributes objectAttributes;

            try
            {
                ParseComponentName(objects[i].name, out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out objectAttributes);
            }
            catch (Exception)
            {
                // This object is not a valid safebox construct
                continue;
            }

            // Only include deleted files
            if ((objectFlags & (byte)ObjectFlags.Deleted) != 0)
            {
                VersionedObject attributes = new VersionedObject(
                objectName,
                objectType,
                objectFlags,
                objectTimestamp,
                objectMD5,
                objectId,
                objectRefId,
                i,
                size);

                if (objectType == ComponentType.ObjectSignature)
                {
                    signatureList.Add(attributes);
                }
                else
                {
                    int duplicateIndex = -1;
                    for (int j = 0; j < objectList.Count; j++)
                    {
                        if (objectList[j].name == attributes.name)
                        {
                            duplicateIndex = j;
                            break;
                        }
                    }

                    if (duplicateIndex == -1)
                        objectList.Add(attributes);
                }
            }
        }

        objectList.RemoveAll(delegate(VersionedObject a) {
            return a.type == ComponentType.ObjectSignature;
        });

        List<SynchObjectInfo> returnList = new List<SynchObjectInfo>(objectList.Count);
        foreach (VersionedObject vo in objectList)
        {
            SynchObjectInfo info = new SynchObjectInfo(vo.name.Substring(FILE_PREFIX.Length));
            returnList.Add(info);
        }
        return returnList.ToArray();
    }

    /// <summary>
    /// Returns a specified version of a file as a stream.
    /// </summary>
    public void GetObject(string name, out Stream data, string strId, out FileAttributes attributes)
    {
        data = null;
        attributes = FileAttributes.Normal;
        name = FILE_PREFIX + name;
        try
        {
            SynchObjectInfo[] objects = base.ListObjects(name + ".{");
            string[] objectList = new string[objects.Length];

            for (int i = 0; i < objects.Length; i++)
            {
                objectList[i] = objects[i].name;
            }
            // Iterate the list and only keep files
            List<VersionedObject> files = new List<VersionedObject>(objectList.Length / 2);

            // Iterate again, this time keep track of individual versions for each file
            List<VersionedObject> signatures = new List<VersionedObject>(objectList.Length / 2);

            for (int i = 0; i < objectList.Length; i++)
            {
                // Parse this object to split our fine options into fields
                string objectName;
                ComponentType objectType;
                byte objectFlags;
                DateTime objectTimestamp;
                byte[] objectMD5;
                byte[] objectId;
                byte[] objectRefId;
                long size;
                FileAttributes objectAttributes;

                ParseComponentName(objectList[i], out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out objectAttributes);
                // Make a files struct with all this info
                if (objectType == ComponentType.ObjectSignature)
                {
                    VersionedObject signature = new VersionedObject(
                    objectName,
                    objectType,
                    objectFlags,
                    objectTimestamp,
                    objectMD5,
                    objectId,
                    objectRefId,
                    i,
                    size);

                    signature.attributes = objectAttributes;
                    signatures.Add(signature);
                }
                else
                {
                    VersionedObject file = new VersionedObject(
                    objectName,
                    objectType,
                    objectFlags,
                    objectTimestamp,
                    objectMD5,
                    objectId,
                    objectRefId,
                    i,
                    size);

                    file.attributes = objectAttributes;
                    files.Add(file);
                }
            }

            // Find file version
            VersionedObject version = null;
            foreach (VersionedObject current in files)
            {
                if (ByteArrayCompare(current.id, HexToByteArray(strId)))
                {
                    version = current;
                }
            }

            attributes = version.attributes;

            // Download raw data
            if (version.type == ComponentType.ObjectData)
            {
                Stream rawData = null;
                NameValueCollection metadata = null;
                base.GetObject(objectList[version.index], out rawData, out metadata);

                // Decompress if required
                data = UnzipStream(rawData, true);
            }
            // Download both diff and data and generate resulting stream
            else
            {
                Stream signature = null;
                NameValueCollection signatureMeta = null;
                base.GetObject(objectList[version.index], out signature, out signatureMeta);
                Stream signatureStream = UnzipStream(signature, true);

                VersionedObject parentFile = null;
                for (int i = 0; i < files.Count; i++)
                {
                    if (files[i].type == ComponentType.ObjectData &&
                        ByteArrayCompare(files[i].id, version.refId))
                    {
                        parentFile = files[i];
                    }
                }

                Stream changes = null;
                NameValueCollection changesMeta = null;
                base.GetObject(objectList[parentFile.index], out changes, out changesMeta);
                Stream changesStream = UnzipStream(changes, true);
                data = new PatchStream(changesStream, signatureStream);
            }
        }
        catch (Exception)
        {
            // Null result
            data = null;
        }
    }

    /// <summary>
    /// Returns a given resource in the storage backend. The resource has to be specified by name,
    /// and the output will be available as a stream.
    /// </summary>
    /// <param name="name">The name of the resource to retrieve</param>
    /// <param name="data">The output for contents of the specified resource</param>
    public override void GetObject(string name, out Stream data, out NameValueCollection metadata)
    {
        FileAttributes attributes;
        this.GetObject(name, out data, out metadata, out attributes);
    }

    public override void GetObject(string name, out Stream data, out NameValueCollection metadata, out FileAttributes attributes)
    {
        attributes = FileAttributes.Normal;
        metadata = null;
        VersionedObject file = null;
        VersionedObject diffFile = null;
        // This is a special case for the persistence stream. combining several
        // files to build the original one.
        data = null;

        name = FILE_PREFIX + name;
        try
        {
            SynchObjectInfo[] objects = base.ListObjects(name + ".{");
            LatestObjectInfo(objects, out file, out diffFile);
            if (file == null)
            {
                data = null;
                return;
            }
            attributes = file.attributes;
            // Download raw data
            if (file.type == ComponentType.ObjectData)
            {
                Stream rawData;
                base.GetObject(objects[file.index].name, out rawData, out metadata);

                // Decompress if required
                data = UnzipStream(rawData, true);
            }
            // Download both diff and data and generate resulting stream
            else
            {
                Stream signature;
                base.GetObject(objects[file.index].name, out signature, out metadata);
                Stream diffStream = UnzipStream(signature, true);

                Stream changes;
                NameValueCollection changesMetadata;
                base.GetObject(objects[diffFile.index].name, out changes, out changesMetadata);
                Stream changesStream = UnzipStream(changes, true);
                data = new PatchStream(changesStream, diffStream);
            }
        }
        catch (Exception)
        {
            // Null result
            data = null;
            throw;
        }
    }

    /// <summary>
    /// Finds the latest object from a list of objects
    /// </summary>
    private void LatestObjectInfo(SynchObjectInfo[] objects, out VersionedObject file, out VersionedObject difference)
    {
        if (objects == null || (objects != null && objects.Length == 0))
        {
            file = null;
            difference = null;
            return;
        }
        file = null;
        difference = null;
        string[] objectList = new string[objects.Length];
        for (int i = 0; i < objects.Length; i++)
        {
            objectList[i] = objects[i].name;
        }
        // Iterate the list and only keep files
        List<VersionedObject> objectListFiles = new List<VersionedObject>(objectList.Length / 2);

        // Iterate again, this time keep track of individual versions for each file
        List<VersionedObject> objectListSignatures = new List<VersionedObject>(objectList.Length / 2);

        for (int i = 0; i < objectList.Length; i++)
        {
            ComponentType type;
            byte flags;
            DateTime timestamp;
            byte[] md5;
            byte[] id;
            byte[] refId;
            long size;
            string name;
            FileAttributes attributes;

            ParseComponentName(objectList[i], out name, out type, out flags, out timestamp, out md5, out id, out refId, out size,out attributes);

            if (type == ComponentType.ObjectSignature)
            {
                VersionedObject signature = new VersionedObject(
                name,
                type,
                flags,
                timestamp,
                md5,
                id,
                refId,
                i,
                size);

                signature.attributes = attributes;
                objectListSignatures.Add(signature);
            }
            else
            {
                VersionedObject objectFile = new VersionedObject(
                name,
                type,
                flags,
                timestamp,
                md5,
                id,
                refId,
                i,
                size);

                objectFile.attributes = attributes;
                objectListFiles.Add(objectFile);
            }
        }

        objectListFiles.RemoveAll(delegate(VersionedObject a) {
            return false;
        });

        objectListFiles.Sort();
        if (objectListFiles.Count == 0)
        {
            file = null;
            difference = null;
            return;
        }
        // Take the newest file and find the data file it refers to
        file = objectListFiles[objectListFiles.Count-1];
        for (int i = 0; i < objectListFiles.Count; i++)
        {
            if (objectListFiles[i].type == ComponentType.ObjectData &&
                ByteArrayCompare(objectListFiles[i].id, file.refId))
            {
                difference = objectListFiles[i];
            }
        }
    }

    /// <summary>
    /// Renames an object to a new name, effectively moving it in the directory structure.
    /// </summary>
    /// <param name="oldName">The old name of the object/directory</param>
    /// <param name="name">The new name of the object/directory</param>
    public override void RenameObject(string oldName, string name)
    {
        oldName = FILE_PREFIX + oldName;
        name = FILE_PREFIX + name;
        // Also rename all versions of this object
        if (name.EndsWith(".versions"))
            return;

        SynchObjectInfo[] objects = base.ListObjects(oldName + ".{");
        if (objects.Length == 0)
        {
            throw new System.IO.FileNotFoundException();
        }

        foreach (SynchObjectInfo obj in objects)
        {
            if (!obj.name.StartsWith(oldName + ".versions"))
            {
                string oldObjectName = obj.name;
                string newObjectName = oldObjectName.Substring(oldName.Length).Insert(0, name);
                base.RenameObject(oldObjectName, newObjectName);
            }
        }

        this.UndeleteObject(name.Substring(FILE_PREFIX.Length));
    }

    // Meta-object management - this is generic and handles various ways to meta. Right now only deleting
    // files and directories.
    public void MetaObject(string name, MetadataActionType action, object[] args)
    {


    }

    /// <summary>
    /// Marks an object as deleted, but keeps file version history and total data
    /// </summary>
    public override void DeleteObject(string name, bool isDir = false)
    {
        name = FILE_PREFIX + name;

        if (isDir)
        {
            // A folder's files are the objects under "name/".
            if (!name.EndsWith("/"))
                name += "/";
            SynchObjectInfo[] objects = base.ListObjects(name);
            foreach (SynchObjectInfo info in objects)
            {
                string objectName;
                ComponentType objectType;
                byte objectFlags;
                DateTime objectTimestamp;
                byte[] objectMD5;
                byte[] objectId;
                byte[] objectRefId;
                long size;
                FileAttributes attributes;

                ParseComponentName(info.name, out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out attributes);

                if ((objectFlags & (byte)ObjectFlags.Deleted) != 0)
                    continue;

                objectFlags = (byte)(objectFlags | (byte)ObjectFlags.Deleted);
                string newObjectName = BuildComponentName(objectName, objectType, objectFlags, objectTimestamp, objectMD5, objectId, objectRefId, size,attributes);

                base.RenameObject(info.name, newObjectName);
            }
        }
        else
        {
            SynchObjectInfo[] objects = base.ListObjects(name + ".{");
            foreach (SynchObjectInfo info in objects)
            {
                string objectName;
                ComponentType objectType;
                byte objectFlags;
                DateTime objectTimestamp;
                byte[] objectMD5;
                byte[] objectId;
                byte[] objectRefId;
                long size;
                FileAttributes attributes;

                ParseComponentName(info.name, out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out attributes);

                if ((objectFlags & (byte)ObjectFlags.Deleted) != 0)
                    continue;

                objectFlags = (byte)(objectFlags | (byte)ObjectFlags.Deleted);
                string newObjectName = BuildComponentName(objectName, objectType, objectFlags, objectTimestamp, objectMD5, objectId, objectRefId,size, attributes);

                base.RenameObject(info.name, newObjectName);
            }
        }
    }

    public void UndeleteObject(string name)
    {
        name = FILE_PREFIX + name;

        SynchObjectInfo[] objects = base.ListObjects(name + ".{");
        foreach (SynchObjectInfo info in objects)
        {
            string objectName;
            ComponentType objectType;
            byte objectFlags;
            DateTime objectTimestamp;
            byte[] objectMD5;
            byte[] objectId;
            byte[] objectRefId;
            long size;
            FileAttributes attributes;

            ParseComponentName(info.name, out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out attributes);

            objectFlags = (byte)(objectFlags & ~((byte)ObjectFlags.Deleted));
            string newObjectName = BuildComponentName(objectName, objectType, objectFlags, objectTimestamp, objectMD5, objectId, objectRefId,size,attributes);

            base.RenameObject(info.name, newObjectName);
        }
    }

    /// <summary>
    /// Stores an object with a new cancel context and normal attributes.
    /// </summary>
    public override void PutObject(string name, Stream data, NameValueCollection metadata = null)
    {
        CancelContext c = new CancelContext();
        FileAttributes attributes = FileAttributes.Normal;
        PutObject(name, data, metadata, ref c, attributes);
    }

    public override void PutObject(string name, Stream data, NameValueCollection metadata, ref CancelContext cancelContext)
    {
        FileAttributes attributes = FileAttributes.Normal;
        PutObject(name, data, metadata, ref cancelContext, attributes);
    }

    public override void PutObject(string name, Stream data, NameValueCollection metadata, ref CancelContext cancelContext, FileAttributes attributes)
    {
        int i;
        name = FILE_PREFIX + name;
        SynchObjectInfo[] objectsTemp = base.ListObjects(name + ".{");

        string[] objects = new string[objectsTemp.Length];
        for (i = 0; i < objectsTemp.Length; i++)
        {
            objects[i] = objectsTemp[i].name;
        }

        List<VersionedObject> objectVersions = new List<VersionedObject>(objects.Length / 2);
        List<VersionedObject> signatureVersions = new List<VersionedObject>(objects.Length / 2);

        // Iterate again, this time keep track of individual versions for each file
        for (i = 0; i < objects.Length; i++)
        {
            ComponentType type;
            byte flags;
            DateTime timestamp;
            byte[] md5;
            byte[] id;
            byte[] refId;
            long size;
            string versionName;
            FileAttributes versionAttributes;

            ParseComponentName(objects[i], out versionName, out type, out flags, out timestamp, out md5, out id, out refId, out size, out versionAttributes);

            // Make a files struct with all this info
            if (type == ComponentType.ObjectSignature)
            {
                VersionedObject version = new VersionedObject(
                versionName,
                type,
                flags,
                timestamp,
                md5,
                id,
                refId,
                i,
                size);

                version.attributes = versionAttributes;
                signatureVersions.Add(version);
            }
            else
            {
                VersionedObject version = new VersionedObject(
                versionName,
                type,
                flags,
                timestamp,
                md5,
                id,
                refId,
                i,
                size);

                version.attributes = versionAttributes;
                objectVersions.Add(version);
            }
        }

        objectVersions.RemoveAll(delegate(VersionedObject a)
        {
            return false;
        });

        List<string> newObjectList = new List<string>(objects.Length);

        foreach (VersionedObject file in objectVersions)
        {
            newObjectList.Add(BuildComponentName(file.name, file.type, file.flags, file.timestamp, file.md5, file.id, file.refId, file.size, file.attributes));
        }

        foreach (VersionedObject signature in signatureVersions)
        {
            newObjectList.Add(BuildComponentName(signature.name, signature.type, signature.flags, signature.timestamp, signature.md5, signature.id, signature.refId, signature.size, signature.attributes));
        }

        string[] updatedList = newObjectList.ToArray();

        // If no versions exist, just upload this as a file
        if (updatedList.Length == 0)
        {
            PutObjectEx(name, data, metadata, ref cancelContext, attributes);
            return;
        }

        // If too many versions exist, remove the oldest one
        if (UpdateList(updatedList))
        {
            UpdateDeletionFlags(ref updatedList);
        }

        // If versions exist, find latest and generate diff between it and this data file
        Stream uploadStream = null;
        byte[] md5Checksum;
        GetNearestFile(data, updatedList, out uploadStream, out md5Checksum);
        // If the diff isn't significantly smaller, upload a new data file.
        if (uploadStream.Length > 0.5 * data.Length)
        {
            PutObjectEx(name, data, metadata, ref cancelContext, attributes);
        }
        // For a large file, diff is significantly smaller. Upload a diff file.
        else
        {
            // Store the diff file
            PutObjectEx(name, uploadStream, updatedList, md5Checksum, metadata, ref cancelContext, attributes);
        }

        // Always make sure the file is marked as un-deleted
        UndeleteObject(name.Substring(FILE_PREFIX.Length));
    }

    /// <summary>
    /// Calculates the checksum of a stream and its difference from the latest data version
    /// in the object list, using the signature of that version.
    /// </summary>
    private Stream GetNearestFile(Stream stream, string[] objectList, out Stream rdelta, out byte[] md5)
    {
        // Checksum of the original target file
        md5 = ComputeStreamMD5(stream, true);
        int i;
        List<VersionedObject> objectListNormal = new List<VersionedObject>(objectList.Length);

        for (i = 0; i < objectList.Length; i++)
        {
            // Parse this object to split our fine options into fields
            string objectName;
            ComponentType objectType;
            byte objectFlags;
            DateTime objectTimestamp;
            byte[] objectMD5;
            byte[] objectId;
            byte[] objectRefId;
            long size;
            FileAttributes objectAttributes;

            ParseComponentName(objectList[i], out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out objectAttributes);

            // Make a files struct with all this info
            VersionedObject temp = new VersionedObject(
            objectName,
            objectType,
            objectFlags,
            objectTimestamp,
            objectMD5,
            objectId,
            objectRefId);
            objectListNormal.Add(temp);
        }

        // Step 1, identify the data file with the newest timestamp
        DateTime referenceTimestamp = new DateTime(1970, 1, 1);
        byte[] referenceId = null;
        for (i = 0; i < objectListNormal.Count; i++)
        {
            if (objectListNormal[i].type == ComponentType.ObjectData &&
                DateTime.Compare(objectListNormal[i].timestamp, referenceTimestamp) > 0)
            {
                referenceTimestamp = objectListNormal[i].timestamp;
                referenceId = objectListNormal[i].id;
            }
        }

        // Step 2, identify the signature referring to the newest data file
        int referenceSignature = -1;
        for (i = 0; i < objectListNormal.Count; i++)
        {
            if (ByteArrayCompare(objectListNormal[i].type == ComponentType.ObjectSignature ? objectListNormal[i].refId : null, referenceId))
            {
                referenceSignature = i;
            }
        }

        // Step 3, download the signature and use it to generate the delta
        string referenceName = objectList[referenceSignature];
        Stream signatureRaw;
        NameValueCollection signatureRawMeta;
        base.GetObject(referenceName, out signatureRaw, out signatureRawMeta);
        Stream signatureStream = UnzipStream(signatureRaw, false, true);

        rdelta = new MemoryStream((int)stream.Length / 10);

        Differ differ = new Differ();
        differ.GenerateDelta(stream, signatureStream, rdelta);
        signatureStream.Close();
        signatureRaw.Close();

        return null;
    }
    #endregion

    /// <summary>
    /// Stores a difference object and its signature in the storage.
    /// </summary>
    /// <param name="name">The name of the object</param>
    /// <param name="data">The difference as a stream</param>
    /// <param name="objectList">The existing versions of the object</param>
    /// <param name="metadata">The metadata of the object.</param>
    private void PutObjectEx(string name, Stream data, string[] objectList, byte[] md5, NameValueCollection metadata, ref CancelContext cancelContext, FileAttributes attributes)
    {
        // Generate all metadata for the difference file. Generate a new ID for this file.
        string componentName;
        DateTime timestamp = DateTime.UtcNow;
        byte[] sha1 = md5;
        byte[] id = GenerateFileId();
        byte[] refId = GenerateRefId(objectList);

        componentName = BuildComponentName(name, ComponentType.ObjectDifference, FILE_OBJECT_FLAGS_STANDARD, timestamp, sha1, id, refId, data.Length, attributes);

        // Resolve again, to generate nice md5 sum etc., to make a new name that fits
        string newName;
        ComponentType objectType;
        byte objectFlags;
        DateTime objectTimestamp;
        byte[] objectMD5;
        byte[] objectId;
        byte[] objectRefId;
        long size;
        FileAttributes objectAttributes;

        ParseComponentName(componentName, out newName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out objectAttributes);

        NameValueCollection changeMetadata = new System.Collections.Specialized.NameValueCollection(1);
        changeMetadata.Add("Content-Type",data.Length.ToString());
        Stream compressedStream = ZipStream(name, data);
        try
        {
            // Make this version the latest version of the changes.
            base.PutObject(componentName, compressedStream, changeMetadata,ref cancelContext);
        }
        catch (NotEnoughSpaceException)
        {
            throw;
        }
        catch
        {
            throw;
        }

        // Ensure that this is AFTER uploading the changes - we don't want a cyclic dependency
        // where the app thinks that signature A is the newest, and seeks changes in B which
        // may not be uploaded

        // Generate signature that can be used to diff with new data
        int signatureLength = 12 + ((int)data.Length + 32 - 1) / 32 * 20;
        MemoryStream signatureStream = new MemoryStream(signatureLength);
        Differ differ = new Differ();
        differ.GenerateSignature(data, 32, 16, signatureStream);
        // Calculate md5 of resulting signature stream
        byte[] signatureMD5 = ComputeStreamMD5(signatureStream, true);
        // Now change metadata - make this file refer to the one we just uploaded, changed file
        byte[] signatureId = GenerateFileId();
        byte[] newRefId = new byte[id.Length];
        Buffer.BlockCopy(id, 0, newRefId, 0,id.Length);
        newName = BuildComponentName(name,
            ComponentType.ObjectSignature, FILE_OBJECT_FLAGS_STANDARD, timestamp,
            signatureMD5, signatureId, newRefId, data.Length, attributes);
        NameValueCollection metadataCopy = new System.Collections.Specialized.NameValueCollection(1);
        metadataCopy.Add("Content-Type", SIGNATURE_MARKER);

        // Important to not dispose the signature stream! It hasn't been read at this point!
        Stream compressedSignatureStream = ZipStream(name, signatureStream, false);
        base.PutObject(newName, compressedSignatureStream, metadataCopy, ref cancelContext);
        signatureStream.Close();
    }

    private byte[] GenerateFileId()
    {
        byte[] id = new byte[4];
        lock (rnd)
        {
            rnd.NextBytes(id);
        }
        return id;
    }

    private byte[] GenerateRefId(string[] objectList)
    {
        // Iterate the list and only keep data files
        List<VersionedObject> objectListNormal = new List<VersionedObject>(objectList.Length / 2);

        for (int i = 0; i < objectList.Length; i++)
        {
            // Parse this object to split our fine options into fields
            string objectName;
            ComponentType objectType;
            byte objectFlags;
            DateTime objectTimestamp;
            byte[] objectMD5;
            byte[] objectId;
            byte[] objectRefId;
            long size;
            FileAttributes objectAttributes;

            ParseComponentName(objectList[i], out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out objectAttributes);

            if (objectType == ComponentType.ObjectData)
            {
                VersionedObject temp = new VersionedObject(
                objectName,
                objectType,
                objectFlags,
                objectTimestamp,
                objectMD5,
                objectId,
                objectRefId);
                objectListNormal.Add(temp);
            }
        }

        // Identify the data file with the newest timestamp
        DateTime referenceTimestamp = new DateTime(1970,1,1);
        byte[] referenceId = null;
        for (int i = 0; i < objectListNormal.Count; i++)
        {
            if (DateTime.Compare(objectListNormal[i].timestamp, referenceTimestamp) > 0)
            {
                referenceTimestamp = objectListNormal[i].timestamp;
                referenceId = objectListNormal[i].id;
            }
        }

        return referenceId;
    }

    /// <summary>
    /// Calculates MD5 checksum of stream, optionally of the whole stream keeping its position
    /// </summary>
    private byte[] ComputeStreamMD5(Stream stream, bool resetPosition)
    {
        MD5 md5 = new MD5CryptoServiceProvider();
        byte[] result = null;

        if (resetPosition)
        {
            // Reset stream pos to compute checksum
            long origPosition = stream.Position;
            stream.Position = 0;
            result = md5.ComputeHash(stream);
            stream.Position = origPosition;
        }
        else
        {
            result = md5.ComputeHash(stream);
        }

        return result;
    }

    /// <summary>
    /// Writes an all-zero header of 32 bytes to a stream
    /// </summary>
    private void ResetStream(Stream stream)
    {
        byte[] transparentHeader = new byte[32];

        stream.Write(transparentHeader, 0, transparentHeader.Length);
    }

    /// <summary>
    /// Implement RawStorage-compatible API
    /// </summary>
    public override SynchObjectInfo GetObjectInformation(string name, SynchObjectInfo.InfoType infoTypeMask)
    {
        name = FILE_PREFIX + name;
        SynchObjectInfo[] objects = base.ListObjects(name + ".{");
        if (objects.Length == 0)
            return null;

        VersionedObject file;
        VersionedObject diffFile;
        LatestObjectInfo(objects, out file, out diffFile);

        if (file == null)
            return null;

        return new SynchObjectInfo(name.Substring(FILE_PREFIX.Length), file.size, file.timestamp, ByteArrayToHex(file.md5).ToLower(),SynchObjectInfo.InfoType.Md5);
    }

    private void PutObjectEx(string name, Stream data, NameValueCollection metadata, ref CancelContext cancelContext, FileAttributes attributes)
    {
        // First we need to process the stream. This means compressing it, at the very least.
        string componentName;

        // This is the data file, so we can add a creation timestamp. Name can be as it comes.
        DateTime timestamp = DateTime.UtcNow;
        byte[] md5 = ComputeStreamMD5(data, true);

        byte[] id = GenerateFileId();
        byte[] refId = new byte[id.Length];
        Buffer.BlockCopy(id, 0, refId, 0, id.Length);

        componentName = BuildComponentName(name, ComponentType.ObjectData, FILE_OBJECT_FLAGS_STANDARD, timestamp, md5, id, refId, data.Length, attributes);

        // Resolve again, to generate nice md5 sum etc., to make a new name that fits
        string newName;
        ComponentType objectType;
        byte objectFlags;
        DateTime objectTimestamp;
        byte[] objectMD5;
        byte[] objectId;
        byte[] objectRefId;
        long size;
        FileAttributes objectAttributes;

        ParseComponentName(componentName, out newName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size, out objectAttributes);

        // Now that md5 is known, we can zip it and upload it.
        NameValueCollection changeMetadata = new System.Collections.Specialized.NameValueCollection(1);
        changeMetadata.Add("Content-Type",data.Length.ToString());
        Stream compressedStream = ZipStream(name, data);
        try
        {
            // Make this version the latest version of the changes.
            base.PutObject(componentName, compressedStream, changeMetadata, ref cancelContext);
        }
        catch (NotEnoughSpaceException)
        {
            throw;
        }
        catch
        {
            throw;
        }

        // Ensure that this is AFTER uploading the changes - we don't want a cyclic dependency
        // where the app thinks that signature A is the newest, and seeks changes in B which
        // may not be uploaded

        // Generate signature that can be used to diff with new data
        int signatureLength = 12 + ((int)data.Length + 32 - 1) / 32 * 20;
        MemoryStream signatureStream = new MemoryStream(signatureLength);
        Differ differ = new Differ();
        differ.GenerateSignature(data, 32, 16, signatureStream);
        // Calculate md5 of resulting signature stream
        byte[] signatureMD5 = ComputeStreamMD5(signatureStream, true);
        // Now change metadata - make this file refer to the one we just uploaded, changed file
        byte[] signatureId = GenerateFileId();
        byte[] newRefId = new byte[id.Length];
        Buffer.BlockCopy(id, 0, newRefId, 0,id.Length);
        newName = BuildComponentName(name,
            ComponentType.ObjectSignature, FILE_OBJECT_FLAGS_STANDARD, timestamp,
            signatureMD5, signatureId, newRefId, data.Length, attributes);
        NameValueCollection metadataCopy = new System.Collections.Specialized.NameValueCollection(1);
        metadataCopy.Add("Content-Type", SIGNATURE_MARKER);

        // Important to not dispose the signature stream! It hasn't been read at this point!
        Stream compressedSignatureStream = ZipStream(name, signatureStream, false);
        base.PutObject(newName, compressedSignatureStream, metadataCopy, ref cancelContext);
        signatureStream.Close();
    }

    private string ComputeMD5(string str)
    {
        ASCIIEncoding encoding = new ASCIIEncoding();
        MD5 md5 = new MD5CryptoServiceProvider();

        byte[] result = md5.ComputeHash(encoding.GetBytes(str));
        string hex = string.Empty;
        for (int i = 0; i < 16; i++)
        {
            hex += string.Format("{0:x2}", result[i]);
        }
        return hex;
    }

    #region Object Name/id Manipulation

    /// <summary>
    /// Turns bunch of metadata into a safebox object name
    /// </summary>
    public string BuildComponentName(string objectName, ComponentType componentType, byte flags, DateTime timestamp, byte[] sha1, byte[] id, byte[] refid, long size,FileAttributes attributes)
    {
        StringBuilder nameBuilder = new StringBuilder(objectName);
        nameBuilder.Append(".{");

        // The rest should be in the form {tag=value;}
        nameBuilder.Append("t=");
        nameBuilder.Append((int)componentType);

        nameBuilder.Append(';');

        nameBuilder.Append("f=");
        nameBuilder.Append(ByteArrayToHex(new byte[] { flags }));

        nameBuilder.Append(';');

        nameBuilder.Append("s=");
        nameBuilder.Append((uint)timestamp.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);

        nameBuilder.Append(';');

        nameBuilder.Append("m=");
        nameBuilder.Append(ByteArrayToHex(sha1));

        nameBuilder.Append(';');

        nameBuilder.Append("i=");
        nameBuilder.Append(ByteArrayToHex(id));

        nameBuilder.Append(';');

        nameBuilder.Append("r=");
        nameBuilder.Append(ByteArrayToHex(refid));

        nameBuilder.Append(';');

        nameBuilder.Append("l=");
        nameBuilder.Append(size);

        nameBuilder.Append(';');

        nameBuilder.Append("b=");
        nameBuilder.Append(BuildAttributesString(attributes));

        nameBuilder.Append('}');

        return nameBuilder.ToString();
    }

    /// <summary>
    /// Parses a safebox file object name and returns its metadata - opposite to BuildComponentName.
    /// </summary>
    public static void ParseComponentName(string componentName, out string objectName, out ComponentType componentType, out byte flags, out DateTime timestamp, out byte[] md5, out byte[] id, out byte[] refId, out long size,out FileAttributes attributes)
    {
        // The name is the last piece up to and not including a '{' character. Parse the tail
        // and extract all details, and remove from filename before parsing again.
        try
        {
            componentType = ComponentType.ObjectSignature;
            timestamp = new DateTime();
            flags = 0;
            md5 = null;
            id = null;
            refId = null;
            size = -1;
            attributes = FileAttributes.Normal;

            int objectEnd = componentName.LastIndexOf('{');
            string objectMetadata = componentName.Substring(objectEnd + 1, componentName.Length - objectEnd - 2);
            objectName = componentName.Substring(0, objectEnd - 1);

            // Parse the metadata. Extract each individual tag, finding tag name and value.
            Regex regex = new Regex(@"(\w+)=([^;^}]+)");
            for (Match match = regex.Match(objectMetadata); match.Success; match = match.NextMatch())
            {
                // Extract tag and value, ignore tags we don't recognize.
                switch (match.Groups[1].Value)
                {
                    case "t":
                    case "type":
                        componentType = (ComponentType)(match.Groups[2].Value[0] - '1' + 1);
                        break;
                    case "f":
                    case "flags":
                        flags = HexToByteArray(match.Groups[2].Value)[0];
                        break;
                    case "s":
                    case "dtmodified":
                        timestamp = new DateTime(1970, 1, 1).AddSeconds(Convert.ToUInt32(match.Groups[2].Value));
                        break;
                    case "m":
                    case "md5":
                        md5 = HexToByteArray(match.Groups[2].Value);
                        break;
                    case "i":
                    case "id":
                        id = HexToByteArray(match.Groups[2].Value);
                        break;
                    case "r":
                    case "origid":
                        refId = HexToByteArray(match.Groups[2].Value);
                        break;
                    case "l":
                    case "size":
                        if (!Int64.TryParse(match.Groups[2].Value, out size))
                            size = -1;
                        break;
                    case "a":
                    case "attr":
                    case "b":
                        attributes = StringToFileAttributes(match.Groups[2].Value);
                        break;
                }
            }
        }catch(Exception)
        {
            throw;
        }
    }

    private static string BuildAttributesString(FileAttributes fa)
    {
        ObjectAttributes attributes = 0;
        if ((fa & FileAttributes.Archive) != 0)
            attributes |= ObjectAttributes.Archive;
        if ((fa & FileAttributes.Compressed) != 0)
            attributes |= ObjectAttributes.Compressed;
        if ((fa & FileAttributes.Hidden) != 0)
            attributes |= ObjectAttributes.Hidden;
        if ((fa & FileAttributes.Normal) != 0)
            attributes |= ObjectAttributes.Normal;
        if ((fa & FileAttributes.ReadOnly) != 0)
            attributes |= ObjectAttributes.ReadOnly;
        if ((fa & FileAttributes.System) != 0)
            attributes |= ObjectAttributes.System;

        if (attributes == 0)
            attributes = ObjectAttributes.Normal;

        return ByteArrayToHex(new byte[] { (byte)attributes });
    }

    private static FileAttributes StringToFileAttributes(string attribute)
    {
        byte[] attributes = HexToByteArray(attribute);
        ObjectAttributes parsedAttributes = (ObjectAttributes)attributes[0];
        FileAttributes fileAttributes = 0;
        if (((byte)parsedAttributes & (byte)ObjectAttributes.Archive) != 0)
            fileAttributes |= FileAttributes.Archive;
        if (((byte)parsedAttributes & (byte)ObjectAttributes.Compressed) != 0)
            fileAttributes |= FileAttributes.Compressed;
        if (((byte)parsedAttributes & (byte)ObjectAttributes.Hidden) != 0)
            fileAttributes |= FileAttributes.Hidden;
        if (((byte)parsedAttributes & (byte)ObjectAttributes.Normal) != 0)
            fileAttributes |= FileAttributes.Normal;
        if (((byte)parsedAttributes & (byte)ObjectAttributes.ReadOnly) != 0)
            fileAttributes |= FileAttributes.ReadOnly;
        if (((byte)parsedAttributes & (byte)ObjectAttributes.System) != 0)
            fileAttributes |= FileAttributes.System;

        if (fileAttributes == 0)
            fileAttributes = FileAttributes.Normal;

        return fileAttributes;
    }
    #endregion

    #region Byte Array/Hex Conversions
    /// <summary>
    /// Converts a byte array to a hex string
    /// </summary>
    public static string ByteArrayToHex(byte[] barray)
    {
        char[] c = new char[barray.Length * 2];
        byte b;
        for (int i = 0; i < barray.Length; ++i)
        {
            b = ((byte)(barray[i] >> 4));
            c[i * 2] = (char)(b > 9 ? b + 0x37 : b + 0x30);
            b = ((byte)(barray[i] & 0xF));
            c[i * 2 + 1] = (char)(b > 9 ? b + 0x37 : b + 0x30);
        }
        return new string(c);
    }

    /// <summary>
    /// Converts a hex string to a byte array
    /// </summary>
    public static byte[] HexToByteArray(string hex)
    {
        byte[] barray = new byte[hex.Length / 2];
        byte temp;
        byte b;
        int hl = hex.Length;
        int i, j;
        int temp_hl = 1;
        for (i = 0, j = 0; i < hl; i += (1 + temp_hl), j++)
        {
            temp = (byte)(hex[i]);
            if (temp > 0x60) // lower case
                temp -= 0x57;
            else if (temp > 0x40) // upper case
                temp -= 0x37;
            else
                temp -= 0x30;
            b = (byte)(hex[i + 1]);
            if (b > 0x60) // lower case
                b -= 0x57;
            else if (b > 0x40) // upper case
                b -= 0x37;
            else
                b -= 0x30;
            barray[j] = (byte)((temp << 4) + b);
        }
        return barray;
    }

    /// <summary>
    /// Compares two byte arrays. Returns true if they're identical, false if not.
    /// </summary>
    public bool ByteArrayCompare(byte[] first, byte[] second)
    {
        if (first == null || second == null)
            return false;
        // A byte array compare method
        bool equal = true;
        if (first.Length != second.Length)
            equal = false;
        else
        {
            for (int i = 0; i < first.Length; i++)
            {
                if (first[i] != second[i])
                {
                    equal = false;
                    break;
                }
            }
        }
        return equal;
    }
    #endregion

    #region Changelog Version Management
    /// <summary>
    /// Returns true if "update list" should be performed, i.e. too many versions have been created.
    /// </summary>
    private bool UpdateList(string[] files)
    {
        // Count non-signature files
        int normalObjectsCount = 0;

        for (int i = 0; i < files.Length; i++)
        {
            // Parse this object to split our fine options into fields
            string objectName;
            ComponentType objectType;
            byte objectFlags;
            DateTime objectTimestamp;
            byte[] objectMD5;
            byte[] objectId;
            byte[] objectRefId;
            long size;
            FileAttributes attributes;
            ParseComponentName(files[i], out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size,out attributes);

            // Make sure we count only non-signature objects for this version rule
            if (objectType != ComponentType.ObjectSignature)
            {
                normalObjectsCount++;
                if (normalObjectsCount > 6)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Removes the oldest item
    /// </summary>
    private void UpdateDeletionFlags(ref string[] objectList)
    {
        int i;

        // Iterate the list and only keep files
        List<VersionedObject> objectListNormal = new List<VersionedObject>(objectList.Length / 2);

        // Iterate again, this time keep track of individual versions for each file
        List<VersionedObject> objectListSignatures = new List<VersionedObject>(objectList.Length / 2);

        for (i = 0; i < objectList.Length; i++)
        {
            // Parse this object to split our fine options into fields
            string objectName;
            ComponentType objectType;
            byte objectFlags;
            DateTime objectTimestamp;
            byte[] objectMD5;
            byte[] objectId;
            byte[] objectRefId;
            long size;
            FileAttributes attributes;
            ParseComponentName(objectList[i], out objectName, out objectType, out objectFlags, out objectTimestamp, out objectMD5, out objectId, out objectRefId, out size,out attributes);

            // Make a files struct with all this info
            if (objectType == ComponentType.ObjectSignature)
            {
                objectListSignatures.Add(new VersionedObject(
                objectName,
                objectType,
                objectFlags,
                objectTimestamp,
                objectMD5,
                objectId,
                objectRefId,
                i,
                size));
            }
            else
            {
                objectListNormal.Add(new VersionedObject(
                objectName,
                objectType,
                objectFlags,
                objectTimestamp,
                objectMD5,
                objectId,
                objectRefId,
                i,
                size));
            }
        }

        // Step 1, identify the oldest file to remove
        objectListNormal.Sort();
        int olderFile = (objectListNormal[0].type == ComponentType.ObjectData &&
            objectListNormal[1].type == ComponentType.ObjectData) ? 0 : 1;

        // Step 2, identify the signature matching that file and remove it
        for (i = 0; i < objectListSignatures.Count; i++)
        {
            if (ByteArrayCompare(objectListSignatures[i].refId, objectListNormal[olderFile].id))
            {
                string signatureName = objectList[objectListSignatures[i].index];
                base.DeleteObject(signatureName);
                objectListSignatures.RemoveAt(i);
                break;
            }
        }

        string oldestName = objectList[objectListNormal[olderFile].index];
        base.DeleteObject(oldestName);
        objectListNormal.RemoveAt(olderFile);

        i = 0;
        string[] objectListNew = new string[objectListNormal.Count + objectListSignatures.Count];
        foreach (VersionedObject a in objectListNormal)
        {
            objectListNew[i++] = objectList[a.index];
        }

        foreach (VersionedObject a in objectListSignatures)
        {
            objectListNew[i++] = objectList[a.index];
        }

        objectList = objectListNew;
    }
    #endregion

    #region Versioning Entities
    public class VersionedObject : System.IComparable
    {
        public string name;
        public ComponentType type;
        public byte flags;
        public DateTime timestamp;
        public byte[] md5;
        public byte[] id;
        public byte[] refId;
        public int index;
        public long size;
        public FileAttributes attributes;

        public VersionedObject(string name, ComponentType type, byte flags, DateTime timestamp, byte[] md5, byte[] id, byte[] refId)
        {
            this.name = name;
            this.type = type;
            this.flags = flags;
            this.timestamp = timestamp;
            this.md5 = md5;
            this.id = id;
            this.refId = refId;
        }

        public VersionedObject(string name, ComponentType type, byte flags, DateTime timestamp, byte[] md5, byte[] id, byte[] refId, int index, long size)
            : this(name, type, flags, timestamp, md5, id, refId)
        {
            this.index = index;
            this.size = size;
        }

        int IComparable.CompareTo(object other)
        {
            VersionedObject obj = other as VersionedObject;
            return DateTime.Compare(timestamp, obj.timestamp);
        }
    }
    #endregion

    #region Safebox Operation Flags
    public enum MetadataActionType
    {
        AddFileDeleteFlag,
        RemoveFileDeleteFlag,
        AddDirDeleteFlag,
        RemoveDirDeleteFlag
    };

    // File object flags
    public enum ObjectFlags : byte
    {
        Deleted = 0x01,
        Archive = 0x02,
        Normal = 0x04
    };

    // Safebox file object types
    public enum ComponentType
    {
        ObjectData = 1,
        ObjectDifference = 2,
        ObjectSignature = 3
    }

    // File object attributes
    public enum ObjectAttributes : byte
    {
        Normal = 0x01,
        ReadOnly = 0x02,
        System = 0x04,
        Hidden = 0x08,
        Compressed = 0x10,
        Archive = 0x20
    }

    public enum LoginOptions
    {
        None = 0,
        PasswordIsMD5 = 1
    }
    #endregion

    #region Zip&Crypt
    public Stream ZipStream(string name, Stream data, bool encrypt = true)
    {
        // Set up. Compress stream one way or the other, depending on the file size
        byte[] buffer;
        if (data.Length > MAX_MEM_BEFORE_DISK_CACHE)
            buffer = new byte[10485760];
        else
            buffer = new byte[8192];

        Stream compressedStream = null;
        if (data.Length <= 5000000)
            compressedStream = new MemoryStream(500000);
        else
        {
            // Use a temporary file that is deleted on close. This allows us to stream files with size > memory.
            string filePath = System.IO.Path.GetTempFileName();
            compressedStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 8192, FileOptions.DeleteOnClose);
        }

        // Encrypt the actual file with AES.
        ZipOutputStream zipfile = new ZipOutputStream(compressedStream, true);
        zipfile.CompressionLevel = Ionic.Zlib.CompressionLevel.BestCompression;
        if (encrypt)
        {
            zipfile.Encryption = EncryptionAlgorithm.WinZipAes128;
            zipfile.Password = m_password;
        }

        zipfile.PutNextEntry(name);

        int read = 0;
        while ((read = data.Read(buffer, 0, buffer.Length)) > 0)
        {
            zipfile.Write(buffer,0,read);
        }

        zipfile.Close();

        compressedStream.Position = 0;

        return compressedStream;
    }

    public Stream UnzipStream(Stream zipped, bool decrypt, bool leaveOpen = false)
    {
        EnsureSeekableStream(ref zipped);

        // Decrypt the actual file
        ZipInputStream zipStream = new ZipInputStream(zipped, leaveOpen);
        if(decrypt)
            zipStream.Password = m_password;

        zipStream.GetNextEntry();
        Stream rawData = null;

        // Use memory or disk
        if (zipped.Length > MAX_MEM_BEFORE_DISK_CACHE)
        {
            string tempFileName = System.IO.Path.GetTempFileName();
            rawData = new FileStream(tempFileName, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 8192, FileOptions.DeleteOnClose);
        }
        else
        {
            rawData = new MemoryStream((int)(zipped.Length * 1.5));
        }

        // Decompress into a new storage object
        byte[] buffer = new byte[1024];
        int read = 0;
        while ((read = zipStream.Read(buffer, 0, buffer.Length)) > 0)
            rawData.Write(buffer, 0, read);

        zipStream.Close();

        rawData.Position = 0;
        return rawData;
    }

    public void CreateEncryptionFile(string username, string password)
    {
        // Generate and encrypt the file encryption key
        byte[] keyBytes = new byte[32];
        RNGCryptoServiceProvider keyGenerator = new RNGCryptoServiceProvider();
        keyGenerator.GetBytes(keyBytes);

        // Cipher key encryption 
        RijndaelManaged cipher = new RijndaelManaged();
        cipher.Padding = PaddingMode.Zeros;
        cipher.KeySize = 128;
        // The initial vector is 32 bytes, so the block is 256 bits, as in LoadEncryptionKey.
        cipher.BlockSize = 256;

        string obfuscatedSalt = SafeBoxStorage.obfuscation;
        string obfuscatedInitialVector = SafeBoxStorage.obfuscationIV;
        byte[] saltBytes = ASCIIEncoding.ASCII.GetBytes(obfuscatedSalt);
        byte[] ivBytes = ASCIIEncoding.ASCII.GetBytes(obfuscatedInitialVector);
        PasswordDeriveBytes pdb = new PasswordDeriveBytes(this.passwordIsHashed ? password : ComputeMD5(password), saltBytes);
        byte[] keyBytes128 = pdb.GetBytes(cipher.KeySize / 8);

        MemoryStream encStream = new MemoryStream();
        encStream.Write(keyBytes, 0, keyBytes.Length);
        encStream.Position = 0;

        CryptoStream aesEncrypt = new CryptoStream(
            encStream,
            cipher.CreateEncryptor(keyBytes128, ivBytes),
            CryptoStreamMode.Read);

        int read = 0;
        byte[] keyBytes2 = new byte[48];
        MemoryStream passwordEncryptedKey = new MemoryStream(48);
        while ((read = aesEncrypt.Read(keyBytes2, 0, keyBytes2.Length)) > 0)
        {
            passwordEncryptedKey.Write(keyBytes2, 0, read);
        }
        passwordEncryptedKey.Position = 0;

        CancelContext context = new CancelContext();
        FileAttributes attributes = FileAttributes.Normal;
        PutObjectEx(FILE_NAME, passwordEncryptedKey, null, false, ref context,attributes);
    }

    public class CryptUtils
    {
        /// <summary>
        /// Encrypts a chunk of data
        /// </summary>
        public static byte[] Encrypt(byte[] data, string password)
        {
            return Encrypt(data, Encoding.UTF8.GetBytes(password));
        }

        public static byte[] Encrypt(byte[] data, byte[] key)
        {
            byte[] iv = new byte[16];
            RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
            random.GetBytes(iv);

            byte[] protect = Concat(ComputeMD5Bytes(data), data);

            RijndaelManaged cipher = new RijndaelManaged();
            ICryptoTransform enc = cipher.CreateEncryptor(key, iv);
            return Concat(iv, enc.TransformFinalBlock(protect, 0, protect.Length));
        }

        /// <summary>
        /// Decrypts a chunk of data
        /// </summary>
        public static byte[] Decrypt(byte[] encrypted, string password)
        {
            return Decrypt(encrypted, Encoding.UTF8.GetBytes(password));
        }

        public static byte[] Decrypt(byte[] encrypted, byte[] key)
        {
            if (encrypted == null || encrypted.Length < 32)
                throw new Exception(SafeBoxStorage.DECRYPT_ERROR);
            byte[] iv = new byte[16];
            System.Array.Copy(encrypted, 0, iv, 0, iv.Length);

            // Decrypt with AES
            RijndaelManaged cipher = new RijndaelManaged();
            ICryptoTransform dec = cipher.CreateDecryptor(key, iv);
            byte[] result = dec.TransformFinalBlock(encrypted, 16, encrypted.Length-16);

            // Check error
            if (result.Length < 16)
                throw new Exception(SafeBoxStorage.DECRYPT_ERROR);

            // The first 16 bytes hold the checksum of the remainder
            byte[] finalResult = ComputeMD5Bytes(result, 16, result.Length - 16);
            byte[] decryptedInput = new byte[result.Length - 16];

            Array.Copy(result, 16, decryptedInput, 0, decryptedInput.Length);

            // Check error
            for (int i = 0; i < 16; i++)
            {
                if(result[i] != finalResult[i])
                    throw new Exception(SafeBoxStorage.DECRYPT_ERROR+"1");
            }

            return decryptedInput;
        }

        public static byte[] GenerateRandomBytes(int count)
        {
            byte[] randomBytes = new byte[count];
            RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
            random.GetBytes(randomBytes);
            return randomBytes;
        }

        private static byte[] ComputeMD5Bytes(byte[] data)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            return md5.ComputeHash(data);
        }

        private static byte[] ComputeMD5Bytes(byte[] data, int index, int count)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            return md5.ComputeHash(data, index, count);
        }

        private static byte[] Concat(byte[] first, byte[] second)
        {
            byte[] result = new byte[first.Length + second.Length];
            first.CopyTo(result, 0);
            second.CopyTo(result, first.Length);
            return result;
        }
    }
    #endregion
}
