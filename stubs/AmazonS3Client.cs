// Stand-in for the SafeBox storage server's client (a modified S3 client with Login, List and
// quotas) and for the server itself, which cannot be had. Only the members the code calls.
// Objects are files on this machine, under SAFEBOX_SERVER_DIR (default:
// <LocalApplicationData>/SafeBoxServer); the quota is SAFEBOX_SERVER_QUOTA bytes.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Amazon.S3.Model;

namespace Amazon.S3
{
    public enum Protocol
    {
        HTTP,
        HTTPS
    }

    public class AmazonS3Config
    {
        public Protocol CommunicationProtocol;
    }

    public class AmazonS3Exception : Exception
    {
        public AmazonS3Exception(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Thrown when an upload would pass the account's quota.
    /// </summary>
    public class NotEnoughSpaceException : Exception
    {
        public NotEnoughSpaceException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Each object is two files named by the MD5 of its key ("username/name"): "hash.key" holds
    /// the key and the ETag, "hash" the content. Keys may be longer than a file name may be.
    /// </summary>
    public class AmazonS3Client
    {
        public static string BUCKET = "safebox";
        public long storageQuota;
        public long usedQuota;

        const long DEFAULT_QUOTA = 2L * 1024 * 1024 * 1024;
        static readonly object serverLock = new object();
        string username;

        public AmazonS3Client(bool useHttps)
        {
        }

        static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("SAFEBOX_SERVER_DIR");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SafeBoxServer");
                }
                Directory.CreateDirectory(root);
                return root;
            }
        }

        static string Hex(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in data)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        static string PathOf(string key)
        {
            return Path.Combine(Root, Hex(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(key))));
        }

        /// <summary>
        /// Sign-in: a new username is accepted and its password recorded; a known one needs the
        /// same password.
        /// </summary>
        public bool Login(string username, string password, string server)
        {
            lock (serverLock)
            {
                string account = PathOf("account:" + username);
                if (!File.Exists(account))
                {
                    File.WriteAllText(account, password);
                }
                else if (File.ReadAllText(account) != password)
                {
                    return false;
                }
                this.username = username;
            }
            UpdateProperties();
            return true;
        }

        public void LoginFromServer(string username, string password, string awsAccessKeyId, string awsSecretAccessKeyId, string bucket, long storageQuota, long usedQuota, string AUTH_SERV_ADDRESS)
        {
            this.username = username;
            this.storageQuota = storageQuota;
            this.usedQuota = usedQuota;
        }

        public void UpdateProperties()
        {
            string quota = Environment.GetEnvironmentVariable("SAFEBOX_SERVER_QUOTA");
            storageQuota = string.IsNullOrEmpty(quota) ? DEFAULT_QUOTA : long.Parse(quota);
            string[] names;
            long[] sizes;
            string[] eTags;
            List(string.Empty, out names, out sizes, out eTags, -1);
            usedQuota = 0;
            foreach (long size in sizes)
            {
                usedQuota += size;
            }
        }

        /// <summary>
        /// BucketName, Headers and Timeout are never read, so all buckets share one directory and
        /// no metadata is stored with an object, unlike S3, where each bucket has its own keys and
        /// user metadata is kept.
        /// </summary>
        public void PutObject(PutObjectRequest request)
        {
            MemoryStream stream = new MemoryStream();
            request.InputStream.CopyTo(stream);
            byte[] content = stream.ToArray();
            if (request.AutoCloseStream)
            {
                request.InputStream.Close();
            }
            lock (serverLock)
            {
                string path = PathOf(request.Key);
                UpdateProperties();
                long replaced = File.Exists(path) ? new FileInfo(path).Length : 0;
                if (usedQuota - replaced + content.Length > storageQuota)
                {
                    throw new NotEnoughSpaceException("Not enough space for " + request.Key);
                }
                File.WriteAllBytes(path, content);
                File.WriteAllLines(path + ".key", new string[] { request.Key, Hex(MD5.Create().ComputeHash(content)) });
            }
        }

        public GetObjectResponse GetObject(GetObjectRequest request)
        {
            lock (serverLock)
            {
                string path = PathOf(request.Key);
                if (!File.Exists(path + ".key"))
                {
                    throw new AmazonS3Exception("No such key: " + request.Key);
                }
                // Only ResponseStream is filled in, whereas the SDK's GetObjectResponse also
                // carries the object's ETag, length and headers.
                GetObjectResponse response = new GetObjectResponse();
                response.ResponseStream = new MemoryStream(File.ReadAllBytes(path));
                return response;
            }
        }

        public void DeleteObject(DeleteObjectRequest request)
        {
            lock (serverLock)
            {
                string path = PathOf(request.Key);
                File.Delete(path + ".key");
                File.Delete(path);
            }
        }

        public void CopyObject(CopyObjectRequest request)
        {
            lock (serverLock)
            {
                string source = PathOf(request.SourceKey);
                string destination = PathOf(request.DestinationKey);
                if (!File.Exists(source + ".key"))
                {
                    throw new AmazonS3Exception("No such key: " + request.SourceKey);
                }
                File.Copy(source, destination, true);
                string[] index = File.ReadAllLines(source + ".key");
                File.WriteAllLines(destination + ".key", new string[] { request.DestinationKey, index[1] });
            }
        }

        /// <summary>
        /// The signed-in user's objects whose names start with prefix, in ordinal order, without
        /// the "username/" part; at most maxKeys when it is positive. False when there are none.
        /// </summary>
        public bool List(string prefix, out string[] names, out long[] sizes, out string[] eTags, int maxKeys)
        {
            string start = username + "/" + prefix;
            SortedDictionary<string, string[]> found = new SortedDictionary<string, string[]>(StringComparer.Ordinal);
            lock (serverLock)
            {
                foreach (string indexFile in Directory.GetFiles(Root, "*.key"))
                {
                    string[] index = File.ReadAllLines(indexFile);
                    if (index[0].StartsWith(start, StringComparison.Ordinal))
                    {
                        string path = indexFile.Substring(0, indexFile.Length - 4);
                        found[index[0].Substring(username.Length + 1)] = new string[] { new FileInfo(path).Length.ToString(), index[1] };
                    }
                }
            }
            int count = (maxKeys > 0 && maxKeys < found.Count) ? maxKeys : found.Count;
            names = new string[count];
            sizes = new long[count];
            eTags = new string[count];
            int i = 0;
            foreach (KeyValuePair<string, string[]> entry in found)
            {
                if (i == count)
                {
                    break;
                }
                names[i] = entry.Key;
                sizes[i] = long.Parse(entry.Value[0]);
                eTags[i] = entry.Value[1];
                i++;
            }
            return count > 0;
        }
    }
}

namespace Amazon.S3.Model
{
    public class S3Request
    {
        public NameValueCollection Headers = new NameValueCollection();
        public int Timeout;

        public void AddHeader(string name, string value)
        {
            Headers.Add(name, value);
        }

        public void AddHeaders(NameValueCollection headers)
        {
            Headers.Add(headers);
        }
    }

    public class PutObjectRequest : S3Request
    {
        public string BucketName;
        public string Key;
        public Stream InputStream;
        public bool AutoCloseStream = true;
    }

    public class GetObjectRequest : S3Request
    {
        public string BucketName;
        public string Key;
    }

    public class GetObjectResponse : IDisposable
    {
        public Stream ResponseStream;

        /// <summary>
        /// Closes ResponseStream, as the response of a real client does.
        /// </summary>
        public void Dispose()
        {
            ResponseStream.Close();
        }
    }

    public class DeleteObjectRequest : S3Request
    {
        public string BucketName;
        public string Key;
    }

    public class CopyObjectRequest : S3Request
    {
        public string SourceBucket;
        public string SourceKey;
        public string DestinationBucket;
        public string DestinationKey;
    }
}
