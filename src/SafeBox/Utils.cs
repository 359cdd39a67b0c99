/*
 * Static helpers behind the synchronizer. They read and rewrite a per-user XML settings file
 * holding folder mappings, the autosync flag, an RSA-encrypted password and the last user. They
 * also translate between local paths and remote keys through the client's active folder mappings,
 * hash files with MD5, pack a seconds-since-1970 timestamp into a metadata string, screen folders
 * that may not be synchronized, and append trace lines to a file. LoadAppSettings and SaveSettings
 * share one lock. LoadTracingStatus sets the two static fields that every DbgOut call reads, so
 * tracing stays off until it has run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Security.Cryptography;
using System.IO;
using System.Xml;
using System.Threading;

using System.Diagnostics;

namespace SafeBox
{
    /// <summary>
    /// Plain record for one stored item: its key and modification time, plus either an eTag and
    /// size or the sha1 bytes and size, depending on the constructor used. Every field is public
    /// and keeps its default when a constructor does not set it.
    /// </summary>
    public class StoredObject
    {
        public StoredObject()
        { }

        public StoredObject(string key, DateTime lastModified)
        {
            this.key = key;
            this.lastModified = lastModified;
        }

        public StoredObject(string key, DateTime lastModified, string eTag, long size)
            :this(key, lastModified)
        {
            this.metadata = metadata;
            this.eTag = eTag;
            this.size = size;
        }

        public StoredObject(string key, DateTime lastModified, byte[] sha1)
            : this(key, lastModified)
        {
            this.sha1 = sha1;
        }

        /// <summary>
        /// Chains through the sha1 constructor, which chains through the key/time one, so key,
        /// time, sha1 and size are all set.
        /// </summary>
        public StoredObject(string key, DateTime lastModified, byte[] sha1, long size)
            : this(key, lastModified, sha1)
        {
            this.size = size;
        }

        public string key;
        public string metadata;
        public DateTime lastModified;
        public string eTag;
        public long size;
        public byte[] sha1;
    }

    

    public class Utils
    {
        /// <summary>
        /// Names the key container that both credential methods open, so one persisted RSA key pair
        /// encrypts and decrypts the stored password. Changing it makes credentials saved earlier
        /// undecodable.
        /// </summary>
        public const string KEY_CONTAINER_NAME = "IxroTix Key Container";

        /// <summary>
        /// Guards LoadAppSettings and SaveSettings so that one thread cannot rewrite the settings
        /// file or the client's folder list while another reads it. It orders threads of this
        /// process only.
        /// </summary>
        static object syncObject = new object();

        /// <summary>
        /// Epoch for the hex timestamp helpers. Its Kind is Unspecified and DateTime subtraction
        /// ignores Kind, so the zone of the times passed in carries straight into the stored
        /// seconds.
        /// </summary>
        public static readonly DateTime time1970 = new DateTime(1970, 1, 1);

        /// <summary>
        /// Tracker dates are stored as text in this format, which sorts in time order.
        /// </summary>
        public const string DateTimeFormat = @"yyyy-MM-dd HH\:mm\:ss.fff";

        /// <summary>
        /// Read by DbgOut on every call. Only LoadTracingStatus sets it to true, and that method
        /// resets it to false when loading the trace configuration fails.
        /// </summary>
        public static bool isTracingOn = false;
        /// <summary>
        /// Holds the full path of the file DbgOut appends to. LoadTracingStatus builds it from the
        /// configured directory plus a fixed file name.
        /// </summary>
        public static string traceFilePathPrefix = string.Empty;

        #region Settings Stuff

        /// <summary>
        /// Replaces client.folderMappings with the folders stored for the user whose username
        /// attribute equals client.USERNAME exactly, with case counting. It may set passwordIsPlain
        /// to true or autosync to false, but never the other way, so a prior value survives. Any
        /// failure, such as a non-boolean active value, is logged and stops loading; mappings added
        /// before the failure stay in the list.
        /// </summary>
        public static void LoadAppSettings(FileSynchronizer client)
        {
            lock (syncObject)
            {
                try
                {
                    string folderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                    string settingsFile = folderPath + @"\SafeBox\settings.xml";
                    // Clearing happens before the load, so a missing or unreadable file leaves the
                    // client with no mappings.
                    client.folderMappings.Clear();

                    XmlDocument settingsDoc = new XmlDocument();
                    settingsDoc.Load(settingsFile);

                    XmlNodeList users = settingsDoc.SelectNodes("settings/users/user");

                    

                    foreach (XmlNode user in users)
                    {
                        if (user.Attributes["username"] != null &&
                            user.Attributes["username"].Value == client.USERNAME)
                        {
                            if (user.Attributes["plain-password"] != null &&
                                string.Compare(user.Attributes["plain-password"].Value, "true", true) == 0)
                            {
                                client.passwordIsPlain = true;
                            }

                            if (user.Attributes["autosync"] != null &&
                                string.Compare(user.Attributes["autosync"].Value, "false", true) == 0)
                            {
                                client.autosync = false;
                            }

                            XmlNodeList userFolders = user.SelectNodes("folders/folder");

                            foreach (XmlNode folder in userFolders)
                            {
                                FolderMapping existing = null;
                                foreach (FolderMapping target in client.folderMappings)
                                {
                                    // Folder children are read by position, in the order
                                    // SaveSettings writes them: 0 local, 1 remote, 2 active, 3
                                    // time, 4 locationId. A folder equal on all five to one
                                    // already added is skipped, so duplicate entries in the file
                                    // yield one mapping. Paths and time compare ignoring case.
                                    if (
                                        string.Compare(target.local, folder.ChildNodes[0].InnerText, true) == 0 &&
                                        string.Compare(target.remote, folder.ChildNodes[1].InnerText, true) == 0 &&
                                        string.Compare(target.added.ToString(), folder.ChildNodes[3].InnerText, true) == 0 &&
                                        target.active == bool.Parse(folder.ChildNodes[2].InnerText) &&
                                        string.Compare(target.locationId.ToString(), folder.ChildNodes[4].InnerText, true) == 0
                                        )
                                    {
                                        existing = target;
                                        break;
                                    }
                                }
                                if (existing == null)
                                {
                                    FolderMapping newFolder = new FolderMapping(
                                        folder.ChildNodes[0].InnerText,
                                        folder.ChildNodes[1].InnerText,
                                        bool.Parse(folder.ChildNodes[2].InnerText)
                                        );
                                    // Parsed with the current culture, the same culture
                                    // DateTime.ToString used when SaveSettings wrote the time
                                    // element.
                                    newFolder.added = DateTime.Parse(folder.ChildNodes[3].InnerText);
                                    newFolder.locationId = int.Parse(folder.ChildNodes[4].InnerText);
                                    client.folderMappings.Add(newFolder);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utils.DbgOut("There was an error loading settings", ex);
                }
            }
        }

        /// <summary>
        /// Rewrites the current user's entry in the existing settings file. It adds a user element
        /// if none matches, records the user as lastUser, replaces the credentials with a freshly
        /// encrypted client.PASSWORD, and rewrites the whole folder list from
        /// client.folderMappings. The file and its settings/users and settings/lastUser nodes must
        /// already exist. Otherwise the exception is logged and nothing is written, because Save is
        /// the last step of the try.
        /// </summary>
        public static void SaveSettings(FileSynchronizer client)
        {
            lock (syncObject)
            {
                string folderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                string settingsFile = folderPath + @"\SafeBox\settings.xml";

                // Only logs the folder path; the check has no effect on where the file is written.
                if (settingsFile.ToLower().Contains("roaming"))
                {
                    DbgOut(Thread.CurrentThread.ManagedThreadId + " Folder path = " + folderPath);
                }

                try
                {
                    XmlDocument settingsDoc = new XmlDocument();
                    settingsDoc.Load(settingsFile);

                    XmlNodeList users = settingsDoc.SelectNodes("settings/users/user");
                    bool childAdded = false;

                    foreach (XmlNode user in users)
                    {
                        if (user.Attributes["username"] != null &&
                            user.Attributes["username"].Value == client.USERNAME)
                        {
                            childAdded = true;
                        }
                    }

                    // The plain-password attribute is written only when the user element is
                    // created here. For an existing user it is left as stored.
                    if (!childAdded)
                    {
                        XmlNode usersNode = settingsDoc.SelectSingleNode("settings/users");

                        XmlNode user1 = settingsDoc.CreateNode(XmlNodeType.Element, "user", null);

                        XmlAttribute username = settingsDoc.CreateAttribute("username");
                        username.Value = client.USERNAME;
                        user1.Attributes.Append(username);

                        XmlAttribute plainPassword = settingsDoc.CreateAttribute("plain-password");
                        plainPassword.Value = client.passwordIsPlain.ToString();
                        user1.Attributes.Append(plainPassword);

                        XmlAttribute autosync = settingsDoc.CreateAttribute("autosync");
                        autosync.Value = client.autosync.ToString();
                        user1.Attributes.Append(autosync);

                        usersNode.AppendChild(user1);

                        XmlNode folders = settingsDoc.CreateNode(XmlNodeType.Element, "folders", null);
                        user1.AppendChild(folders);
                    }

                    XmlNode lastUserNode = settingsDoc.SelectSingleNode("settings/lastUser");
                    lastUserNode.InnerText = client.USERNAME;

                    // Users are queried again so that a user element appended just above is found
                    // and filled in.
                    users = settingsDoc.SelectNodes("settings/users/user");
                    foreach (XmlNode user in users)
                    {
                        if (user.Attributes["username"] != null &&
                            user.Attributes["username"].Value == client.USERNAME)
                        {
                            // Any credentials children are removed first so that the single
                            // element appended below replaces them.
                            XmlNodeList userCredentials = user.SelectNodes("credentials");

                            foreach (XmlNode credential in userCredentials)
                            {
                                user.RemoveChild(credential); //if user existed before, delete previous credentials (if any)
                            }

                            //adjust autosync attribute
                            XmlAttribute autosync = null;
                            if (user.Attributes["autosync"] != null)
                            {
                                autosync = user.Attributes["autosync"];
                                autosync.Value = client.autosync.ToString();
                            }
                            else
                            {
                                autosync = settingsDoc.CreateAttribute("autosync");
                                autosync.Value = client.autosync.ToString();
                                user.Attributes.Append(autosync);
                            }

                            XmlNode user1Credentials = settingsDoc.CreateNode(XmlNodeType.Element, "credentials", null);
                            // The password is encrypted with the named RSA key container, so this
                            // text can only be decoded where that container holds the same key.
                            user1Credentials.InnerText = CreateBase64Credentials(client.PASSWORD);
                            user.AppendChild(user1Credentials);

                            XmlNode foldersNode = user.SelectSingleNode("folders");
                            // RemoveAll also drops any attributes on the folders element. Every
                            // folder is then written again from the in-memory list, so mappings
                            // removed from the list disappear from the file.
                            foldersNode.RemoveAll();

                            // locationId is renumbered from zero in list order instead of taken
                            // from each mapping. Three mappings are saved as 0, 1 and 2 whatever
                            // their in-memory locationId, and LoadAppSettings reads those numbers
                            // back.
                            int locId = 0;

                            foreach (FolderMapping folder in client.folderMappings)
                            {
                                
                                XmlNode user1Folder = settingsDoc.CreateNode(XmlNodeType.Element, "folder", null);

                                XmlNode user1FolderLocal = settingsDoc.CreateNode(XmlNodeType.Element, "local", null);
                                user1FolderLocal.InnerText = folder.local;

                                XmlNode user1FolderRemote = settingsDoc.CreateNode(XmlNodeType.Element, "remote", null);
                                user1FolderRemote.InnerText = folder.remote;

                                XmlNode user1FolderActive = settingsDoc.CreateNode(XmlNodeType.Element, "active", null);
                                user1FolderActive.InnerText = folder.active.ToString();

                                XmlNode user1FolderTime = settingsDoc.CreateNode(XmlNodeType.Element, "time", null);
                                user1FolderTime.InnerText = folder.added.ToString();

                                XmlNode user1FolderLocationId = settingsDoc.CreateNode(XmlNodeType.Element, "locationId", null);
                                user1FolderLocationId.InnerText = locId++.ToString();

                                user1Folder.AppendChild(user1FolderLocal);
                                user1Folder.AppendChild(user1FolderRemote);
                                user1Folder.AppendChild(user1FolderActive);
                                user1Folder.AppendChild(user1FolderTime);
                                user1Folder.AppendChild(user1FolderLocationId);

                                foldersNode.AppendChild(user1Folder);
                            }
                        }
                    }

                    // With whitespace preservation off, Save writes the document indented.
                    settingsDoc.PreserveWhitespace = false;
                    settingsDoc.Save(settingsFile);
                }
                catch (Exception ex)
                {
                    Utils.DbgOut("There was an error saving to config file", ex);
                }
                finally
                {
                    // Runs even when saving failed, so the trace records the client's autosync
                    // value either way.
                    DbgOut("The autosync Value is " + client.autosync);
                }
            }
        }

        /// <summary>
        /// Returns null for a null or empty password. Otherwise the password is encoded as UTF-16
        /// little-endian bytes and encrypted with OAEP padding under the RSA key persisted in the
        /// KEY_CONTAINER_NAME container, which is created with a new key if it does not exist yet.
        /// </summary>
        public static string CreateBase64Credentials(string password)
        {
            if (string.IsNullOrEmpty(password))
            {
                return null;
            }

            Encoder enc = Encoding.Unicode.GetEncoder();
            // Each UTF-16 character takes two bytes. With a 1024-bit key, OAEP with SHA-1 accepts
            // at most 86 bytes, so a password over 43 characters makes Encrypt throw a
            // CryptographicException.
            byte[] pass = new byte[password.Length * 2];
            enc.GetBytes(password.ToCharArray(), 0, password.Length, pass, 0, true);

            MD5 scheme = new MD5CryptoServiceProvider();

            CspParameters cp = new CspParameters();
            cp.KeyContainerName = KEY_CONTAINER_NAME;
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);

            rsa.ToXmlString(true);
            // The output is the RSA-OAEP block of the UTF-16 password followed by the 16-byte MD5
            // of that block, which tells nothing of the password; GetPasswordFromBase64Credentials
            // splits it on that layout.
            byte[] encryptedPassword = rsa.Encrypt(pass, true);
            byte[] part2 = scheme.ComputeHash(encryptedPassword);

            // A 128-byte RSA block, the size a 1024-bit key produces and the size the decoder
            // assumes, makes this buffer 144 bytes, which encodes as 192 Base64 characters.
            byte[] returnValue = new byte[encryptedPassword.Length + part2.Length];
            Buffer.BlockCopy(encryptedPassword, 0, returnValue, 0, encryptedPassword.Length);
            Buffer.BlockCopy(part2, 0, returnValue, encryptedPassword.Length, part2.Length);

            return Convert.ToBase64String(returnValue);
        }

        /// <summary>
        /// Reverses CreateBase64Credentials. The first 128 bytes are the RSA block and the next 16
        /// the stored MD5. The block is decrypted with the container's private key and returned as
        /// UTF-16 text, or null for null or empty input or when no digest matches.
        /// </summary>
        public static string GetPasswordFromBase64Credentials(string base64)
        {
            if(string.IsNullOrEmpty(base64))
            {
                return null;
            }

            // Invalid Base64 throws a FormatException. Input that decodes to fewer than 144 bytes
            // makes BlockCopy throw, and bytes past 144 are ignored.
            byte[] credentialsBuffer = Convert.FromBase64String(base64);
            byte[] part1 = new byte[128];
            Buffer.BlockCopy(credentialsBuffer, 0, part1, 0, 128);
            byte[] part2 = new byte[16];
            Buffer.BlockCopy(credentialsBuffer, 128, part2, 0, 16);

            CspParameters cp = new CspParameters();
            cp.KeyContainerName = KEY_CONTAINER_NAME;

            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cp);
            // Decrypt throws a CryptographicException if the container's key is not the one that
            // encrypted the block, for example after the container was deleted and recreated.
            byte[] password = rsa.Decrypt(part1, true);

            MD5 scheme = new MD5CryptoServiceProvider();
            byte[] digest = scheme.ComputeHash(part1);
            // Credentials saved before hold the MD5 of the password instead of that of the block.
            if (!System.Linq.Enumerable.SequenceEqual(digest, part2))
            {
                digest = scheme.ComputeHash(password);
            }

            // The MD5 of the RSA block, or of the decrypted bytes, must match the stored digest,
            // otherwise null is returned rather than a garbled password.
            bool digestMatches = true;
            for (int i = 0; i < digest.Length; ++i)
            {
                if (digest[i] != part2[i])
                {
                    digestMatches = false;
                    break;
                }
            }
            if (!digestMatches) return null;
            return Encoding.Unicode.GetString(password);
        }

        #endregion Settings stuff

        #region Files and Paths Stuff

        /// <summary>
        /// Strings longer than 32 characters become the first 13 characters, an ellipsis and the
        /// last 15, 31 characters in all. A 40-character string keeps indices 0-12 and 25-39.
        /// Strings of 32 or fewer characters come back unchanged, and null throws.
        /// </summary>
        public static string ShortenStringToMax30(string s)
        {
            if (s.Length > 32)
            {
                StringBuilder aux = new StringBuilder(s.Substring(0, 13));
                aux.Append("...");
                aux.Append(s.Substring(s.Length - 15, 15));

                return aux.ToString();
            }
            return s;
        }

        /// <summary>
        /// Maps a local path to a remote key using the first active mapping, in list order, whose
        /// local folder contains the path. It returns an empty string when none does. Example: with
        /// local C:\Data and remote docs, C:\Data\a\b.txt loses the folder prefix to become
        /// a\b.txt, then a/b.txt, then docs/a/b.txt. The folder itself maps to docs/.
        /// </summary>
        public static string GetKeyFromFile(FileSynchronizer client, string text)
        {
            foreach (FolderMapping match in client.folderMappings)
            {
                if (match.active)
                {
                    string tTmp = text;
                    // Both sides get a trailing separator before the prefix test, so that
                    // C:\Data2\x is not taken as lying inside C:\Data.
                    if (!tTmp.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        tTmp += Path.DirectorySeparatorChar;
                    }

                    string fLocal = match.local;
                    if (!fLocal.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        fLocal += Path.DirectorySeparatorChar;
                    }

                    if (tTmp.ToLower().StartsWith(fLocal.ToLower()))
                    {
                        // The prefix test used lowercased copies, so the folder is removed by
                        // position from the original text, which keeps the casing of the rest.
                        text = text.Remove(text.ToLower().IndexOf(match.local.ToLower()), match.local.Length);
                        if (text.StartsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            text = text.Remove(0, 1);
                        }
                        text = text.Replace(Path.DirectorySeparatorChar, '/');
                        text = match.remote + @"/" + text;

                        return text;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// FileInfo.Length throws FileNotFoundException when the file does not exist.
        /// </summary>
        public static long GetFileSize(string filename)
        {
            System.IO.FileInfo myFile = new System.IO.FileInfo(filename);
            if (myFile != null)
            {
                return myFile.Length;
            }
            return 0;
        }

        /// <summary>
        /// Inverse of GetKeyFromFile: the first active mapping whose remote name plus "/" prefixes
        /// the key, ignoring case, supplies the local folder. Example: with remote docs and local
        /// C:\Data, docs/a/b.txt gives a/b.txt, then a\b.txt, then C:\Data\a\b.txt. A key equal to
        /// the bare remote name matches nothing, and an empty string comes back when no mapping
        /// fits.
        /// </summary>
        public static string GetFileFromKey(FileSynchronizer client, string text)
        {
            foreach (FolderMapping match in client.folderMappings)
            {
                if (match.active)
                {
                    string rT = match.remote + @"/"; //add the / after the key
                    if (text.ToLower().StartsWith(rT.ToLower()))
                    {
                        text = text.Remove(text.ToLower().IndexOf(rT.ToLower()), rT.Length);
                        if (text.StartsWith(@"/"))
                        {
                            text = text.Remove(0, 1);
                        }
                        text = text.Replace('/', Path.DirectorySeparatorChar);
                        text = match.local + Path.DirectorySeparatorChar + text;

                        // Rejects keys whose .. segments resolve outside the local folder. For
                        // example, docs/../../x becomes C:\Data\..\..\x, which normalizes to C:\x
                        // and yields an empty string.
                        if (!IsWithinFolder(match.local, text))
                        {
                            return string.Empty;
                        }

                        return text;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// True when path, after GetFullPath resolves . and .. segments, equals baseFolder or lies
        /// beneath it, ignoring case and trailing separators. C:\Data2\x is outside C:\Data because
        /// the prefix must end in a separator. Relative inputs resolve against the current
        /// directory, an empty base stands for the current drive's root, and any exception yields
        /// false.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            try
            {
                string fullBase = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? Path.DirectorySeparatorChar.ToString() : baseFolder);
                string trimmedBase = fullBase.TrimEnd(Path.DirectorySeparatorChar);
                string fullPath = System.IO.Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);

                return string.Compare(fullPath, trimmedBase, StringComparison.OrdinalIgnoreCase) == 0 ||
                    fullPath.StartsWith(trimmedBase + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hashes from the stream's current position to its end and returns 32 uppercase hex
        /// characters. The stream is left open.
        /// </summary>
        public static string GetMD5HashFromStream(Stream s)
        {
            MD5 scheme = new MD5CryptoServiceProvider();
            byte[] hashAux = scheme.ComputeHash(s);

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hashAux.Length; i++)
            {
                sb.Append(hashAux[i].ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads a sidecar file beside the given file, named after it plus a fixed suffix, and
        /// returns its third line as the stored hash. An absent sidecar gives an empty string, and
        /// one with fewer than three lines throws IndexOutOfRangeException.
        /// </summary>
        public static string GetMD5HashFromHidden(string filename)
        {
            string hiddenPathNew = System.IO.Path.GetDirectoryName(filename) + @"\" + System.IO.Path.GetFileName(filename) + ".SafeBox_OnDisk";

            if (System.IO.File.Exists(hiddenPathNew))
            {
                string[] lines = System.IO.File.ReadAllLines(hiddenPathNew);

                return lines[2];
            }
            return string.Empty;            
        }
        /// <summary>
        /// Returns the same 32-character uppercase hex format as GetMD5HashFromStream, over the
        /// whole file. The stream is opened with FileShare.Read, so a file another process holds
        /// open for writing cannot be opened here.
        /// </summary>
        public static string GetMD5HashFromFile(string fileName)
        {
            FileStream fs = new FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);

            MD5 scheme = new MD5CryptoServiceProvider();
            byte[] hash = scheme.ComputeHash(fs);

            fs.Close();

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same as GetFileSize: the length comes from FileInfo, which throws when the file is
        /// missing.
        /// </summary>
        public static long GetSizeFromFile(string fileName)
        {
            System.IO.FileInfo myFile = new System.IO.FileInfo(fileName);
            if (myFile != null)
            {
                return myFile.Length;
            }
            return 0;
        }

        /// <summary>
        /// Returns whole seconds since time1970 as uppercase hex without padding; 1,000,000,000
        /// seconds gives 3B9ACA00. Times under 0x10000000 seconds give fewer than eight digits.
        /// Times earlier than time1970 give the two's-complement form of a negative number. Past
        /// int.MaxValue seconds, Convert.ToInt32 throws OverflowException.
        /// </summary>
        public static string GetHexStringFromDateTime(DateTime time)
        {
            double timeAsDouble = (time - time1970).TotalSeconds;
            timeAsDouble = Math.Floor(timeAsDouble);
            return Convert.ToInt32(timeAsDouble).ToString("X");
        }

        /// <summary>
        /// Expects the timestamp as eight hex characters at index 52, where BuildFreshMetadata
        /// places it for current dates.
        /// </summary>
        public static DateTime GetDateTimeFromMetaData(string metadata)
        {
            // int.Parse with HexNumber reads the eight digits as a two's-complement value, so
            // FFFFFFFF means one second before time1970. Metadata shorter than 60 characters
            // throws ArgumentOutOfRangeException.
            string lastChars = metadata.Substring(52, 8);
            int secondsSince1970 = int.Parse(lastChars, System.Globalization.NumberStyles.HexNumber);
            return time1970.AddSeconds(secondsSince1970);
        }

        /// <summary>
        /// Overwrites the eight characters that end six before the string's end. For a 70-character
        /// string it removes indices 56-63 and inserts the new hex at 56. A hex value shorter than
        /// eight digits shortens the result by the difference.
        /// </summary>
        public static string AdjustMetadataTimestamp(string metadata, DateTime time)
        {
            string timeAsHex = GetHexStringFromDateTime(time);
            metadata = metadata.Remove(metadata.Length - 14, 8);
            metadata = metadata.Insert(metadata.Length - 6, timeAsHex);

            return metadata;
        }

        /// <summary>
        /// The fixed prefix is 52 characters, so the time hex starts at index 52 and a "0" follows.
        /// </summary>
        public static string BuildFreshMetadata(DateTime time)
        {
            // With an eight-digit hex time the result is 61 characters: the time fills indices
            // 52-59 and the trailing 0 sits at 60.
            StringBuilder metadata = new StringBuilder("C4CA4238A0B923820DCC50935d8c7b6b888886j:SafeBox_Disk");
            metadata.Append(GetHexStringFromDateTime(time));
            metadata.Append("0");

            return metadata.ToString();
        }

        #endregion Files and Paths stuff

        #region Saving/Reading from User Settings

        /// <summary>
        /// Looks for a user element whose username attribute matches client.USERNAME exactly.
        /// </summary>
        public static bool UserExists(FileSynchronizer client, string settingsFile)
        {
            try
            {
                XmlDocument settingsDoc = new XmlDocument();
                settingsDoc.Load(settingsFile);

                XmlNodeList users = settingsDoc.SelectNodes("settings/users/user");

                foreach (XmlNode user in users)
                {
                    if (user.Attributes["username"] != null && 
                        user.Attributes["username"].Value == client.USERNAME)
                    {
                        return true;
                    }
                }

                return  false;
            }
            catch (Exception ex)
            {
                DbgOut("There was an error getting users from config file", ex);
                // Any failure to load or query the file reports true, so a missing or unreadable
                // file counts as the user existing.
                return true;
            }
        }

        /// <summary>
        /// Returns the text of settings/lastUser, which each successful SaveSettings sets. A
        /// missing node or unreadable file gives an empty string.
        /// </summary>
        public static string GetLastUsername(string settingsFile)
        {
            try
            {
                XmlDocument settingsDoc = new XmlDocument();
                settingsDoc.Load(settingsFile);

                XmlNode lastUsername = settingsDoc.SelectSingleNode("settings/lastUser");

                if (lastUsername != null && lastUsername.InnerText != null)
                {
                    return lastUsername.InnerText;
                }

                return string.Empty;
            }
            catch (Exception ex)
            {
                DbgOut("The config.xml file cannot be read.", ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Loads the file twice, once inside GetLastUsername and once here, and returns the last
        /// user's encrypted credentials text for GetPasswordFromBase64Credentials to decode. No
        /// last user or no matching user gives an empty string. A matching user without a
        /// credentials element throws inside the try and also yields an empty string.
        /// </summary>
        public static string GetCredentials(string settingsFile)
        {
            try
            {
                string credentials = string.Empty;
                string username = GetLastUsername(settingsFile);

                if (string.IsNullOrEmpty(username))
                {
                    return string.Empty;
                }

                XmlDocument settingsDoc = new XmlDocument();
                settingsDoc.Load(settingsFile);

                XmlNodeList users = settingsDoc.SelectNodes("settings/users/user");
                foreach (XmlNode user in users)
                {
                    if (user.Attributes["username"] != null && 
                        user.Attributes["username"].Value == username)
                    {
                        XmlNode credential = user.SelectSingleNode("credentials");
                        credentials = credential.InnerText;                        
                        break;
                    }
                }
                return credentials;
            }
            catch (Exception ex)
            {
                DbgOut("Credentials could not be gotten from config file", ex);
                return string.Empty;
            }
        }

        #endregion Saving/Reading from User Settings

        #region Folder Utils

        /// <summary>
        /// Decides whether a folder is barred from synchronizing. It returns true for paths under 2
        /// characters, paths under the AppData, windir or SystemRoot folders, drive roots, the
        /// first two levels of the Personal folder path, the desktop, any path whose first or
        /// second component is one of the two profile folder names checked, and paths with fewer
        /// than two components. Checks run in that order, the first hit returns true, and any
        /// exception returns false.
        /// </summary>
        public static bool IsExcludedByDefault(string folder)
        {
            try
            {
                if (folder.Length < 2)
                {
                    return true;
                }

                string appData = System.Environment.GetEnvironmentVariable("AppData");
                string winDir = System.Environment.GetEnvironmentVariable("windir");
                string sysRoot = System.Environment.GetEnvironmentVariable("SystemRoot");

                // SystemRoot falls back to windir. If AppData or windir is unset, StartsWith
                // receives null and throws, and the catch turns that into false.
                if (string.IsNullOrEmpty(sysRoot))
                {
                    sysRoot = winDir;
                }

                if (folder.StartsWith(appData, true, System.Globalization.CultureInfo.CurrentCulture) ||
                    folder.StartsWith(winDir, true, System.Globalization.CultureInfo.CurrentCulture) ||
                    folder.StartsWith(sysRoot, true, System.Globalization.CultureInfo.CurrentCulture)
                    )
                {
                    return true;
                }

                string rootDevice = System.IO.Path.GetPathRoot(folder);

                if (string.Compare(rootDevice, folder, true) == 0)
                {
                    return true;
                }

                string userFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);

                string[] elements = userFolder.Split(new char[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

                // Keeps only the first two components of the Personal folder, so
                // C:\Users\name\Documents becomes C:\Users. A trailing separator is added when the
                // input has one so the comparison still matches. A Personal path with fewer than
                // two components throws, which returns false.
                string tUserFolder = elements[0] + System.IO.Path.DirectorySeparatorChar + elements[1];
                if (folder.EndsWith(@"\"))
                {
                    tUserFolder = tUserFolder + System.IO.Path.DirectorySeparatorChar.ToString();
                }
                    
                

                if (string.Compare(folder, tUserFolder, true, System.Globalization.CultureInfo.CurrentCulture) == 0)
                {
                    return true;
                }

                string desktopFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);

                if (string.Compare(desktopFolder, folder, true) == 0)
                {
                    return true;
                }

                string[] folders = folder.Split(new char[] { System.IO.Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

                if (folders.Length >= 2)
                {
                    if (string.Compare("users", folders[0], true) == 0 || string.Compare("Utilizatori", folders[0], true) == 0 ||
                        string.Compare("users", folders[1], true) == 0 || string.Compare("Utilizatori", folders[1], true) == 0)
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
                
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Tests write access. For an existing folder it creates and deletes test.txt, or a random
        /// .tmp name when test.txt already exists so that a file of that name is not overwritten
        /// and deleted. For a missing folder it creates and then deletes the folder. Any exception
        /// means false.
        /// </summary>
        public static bool IsAccessable(string fullPath)
        {
            try
            {
                if (System.IO.Directory.Exists(fullPath))
                {
                    string testFileName = (fullPath.EndsWith(@"\") ? fullPath + @"test.txt" : fullPath + @"\test.txt");
                    if (System.IO.File.Exists(testFileName))
                    {
                        testFileName = System.IO.Path.Combine(fullPath, Guid.NewGuid().ToString("N") + ".tmp");
                    }
                    System.IO.StreamWriter stream = System.IO.File.CreateText(testFileName);
                    stream.Close();
                    System.IO.File.Delete(testFileName);
                }
                else
                {
                    // CreateDirectory also creates missing parent folders, but Delete removes only
                    // the last one, so those parents remain afterwards.
                    System.IO.Directory.CreateDirectory(fullPath);
                    System.IO.Directory.Delete(fullPath);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks each character against the platform's invalid path characters plus the alternate
        /// separator '/', so a path written with forward slashes is rejected. Null throws.
        /// </summary>
        public static bool HasOnlyValidChars(string path)
        {
            List<char> invalidChars = new List<char>(System.IO.Path.GetInvalidPathChars());
            invalidChars.Add(System.IO.Path.AltDirectorySeparatorChar);

            for (int i = 0; i < path.Length; i++)
            {
                for (int j = 0; j < invalidChars.Count; j++)
                {
                    if (path[i] == invalidChars[j])
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Rebuilds a path with the casing stored on disk. It walks up one parent at a time,
        /// collecting each component's on-disk name, then joins them root first; c:\program
        /// files\app becomes C:\Program Files\App when those folders exist. The original string is
        /// returned on any exception, or when the rebuilt path does not exist, as happens when a
        /// component with no match on disk was left out.
        /// </summary>
        public static string GetProperCasePath(string path)
        {
            string returnValue = path;
            try
            {
                List<string> fixedPath = new List<string>();
                while (true)
                {
                    System.IO.DirectoryInfo info = System.IO.Directory.GetParent(path); //pick 1 lvl path from the path and return a DirectoryInfo object
                    if (info == null)
                    {
                        //normally the path reached the root, i.e. "D:\"
                        fixedPath.Add(path.Substring(0, 1).ToUpperInvariant() + path.Substring(1));
                        break;
                    }

                    string filter = System.IO.Path.GetFileName(path);
                    // The exact-name test keeps only the entry equal to the component, ignoring
                    // case. A component with no match adds nothing to fixedPath.
                    System.IO.DirectoryInfo[] matches = info.GetDirectories(filter, System.IO.SearchOption.TopDirectoryOnly); //get all sub-dirs, it should be just one
                    foreach (var match in matches)
                    {
                        if (string.Compare(match.Name, filter, true) == 0)
                        {
                            fixedPath.Add(match.Name);
                        }
                    }
                    path = info.FullName;
                }

                StringBuilder sbProper = new StringBuilder();
                for (int i = fixedPath.Count - 1; i >= 0; i--)
                {
                    sbProper.Append(fixedPath[i]);
                    // Roots such as C:\ already end with a separator, so none is added after them,
                    // and none follows the last component.
                    if (!fixedPath[i].EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) && i != 0)
                    {
                        sbProper.Append(System.IO.Path.DirectorySeparatorChar);
                    }
                }
                string properPath = sbProper.ToString();
                if (System.IO.Directory.Exists(properPath))
                    return properPath;
                return returnValue;
            }
            catch
            {
                return returnValue;
            }
        }

        #endregion Folder Utils
        #region Debug methods

        /// <summary>
        /// Does nothing unless isTracingOn is set. Otherwise it appends one line to the trace file:
        /// time, process id, thread id, process name, the calling method's type, name and source
        /// line (0 without symbols), then the message and each exception in the inner-exception
        /// chain with its message. Every error, including a failed write, is swallowed.
        /// </summary>
        public static void DbgOut(string msg = null, Exception ex = null, bool printStackTrace = false)
        {
            try
            {
                if (!isTracingOn)
                {
                    return;
                }

                // Frame 1 is the method that called DbgOut, so the line names the caller rather
                // than DbgOut itself.
                StackFrame sf = new StackFrame(1, true);

                StringBuilder sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.Append("\t");
                sb.Append(System.Diagnostics.Process.GetCurrentProcess().Id);
                sb.Append("\t");
                sb.Append(Thread.CurrentThread.ManagedThreadId);
                sb.Append(" ");
                sb.Append(System.Diagnostics.Process.GetCurrentProcess().ProcessName);
                sb.Append(" ");
                sb.Append(sf.GetMethod().ReflectedType.Name);
                sb.Append(":");
                sb.Append(sf.GetMethod().Name);
                sb.Append(" ");
                sb.Append(sf.GetFileLineNumber());
                sb.Append(": ");

                if (!string.IsNullOrEmpty(msg))
                {
                    sb.Append("\t");
                    sb.Append(msg);
                    sb.Append("\t");
                }

                Exception finalEx = ex;
                if (ex != null)
                {
                    sb.Append("\t");
                    sb.Append(ex.ToString());
                    sb.Append("\t");
                    sb.Append(ex.Message);

                    while (finalEx.InnerException != null)
                    {
                        sb.Append("\t");
                        sb.Append(finalEx.InnerException.ToString());
                        sb.Append("\t");
                        sb.Append(finalEx.InnerException.Message);
                        finalEx = finalEx.InnerException;
                    }
                }

                if (printStackTrace)
                {
                    sb.Append(" StackTrace: ");
                    if (!string.IsNullOrEmpty(ex.StackTrace))
                    {
                        sb.Append(ex.StackTrace);
                    }
                    else
                    {
                        sb.Append("[Empty]");
                    }
                }

                sb.Append(Environment.NewLine);

                File.AppendAllText(traceFilePathPrefix, sb.ToString());
            }
            catch
            {}
        }

        /// <summary>
        /// Reads the install directory from an HKLM registry value, loads the application config
        /// file there, and turns tracing on when the tracingState entry's text is on. It never
        /// turns tracing off on success. The trace file is a fixed name inside the OutputFile
        /// directory, which is created if needed, and the file is deleted once it passes 50,000,000
        /// bytes. Any failure, including a missing entry, switches tracing off and clears the path.
        /// </summary>
        public static void LoadTracingStatus()
        {
            try
            {
                // A missing registry value leaves both tracing fields as they were.
                string installDir = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\IxroTix\SafeBox", @"Directory", string.Empty) as string;

                if (!string.IsNullOrEmpty(installDir))
                {
                    string configFile = installDir.EndsWith(@"\") ? installDir + "SafeBox_Bkgnd.exe.config" : installDir + @"\SafeBox_Bkgnd.exe.config";
                    XmlDocument settingsDoc = new XmlDocument();
                    settingsDoc.Load(configFile);

                    XmlNode node = settingsDoc.SelectSingleNode("configuration/appSettings/add[@key='tracingState']");

                    if (node.InnerText == "on")
                    {
                        isTracingOn = true;
                    }

                    XmlNode outFileNode = settingsDoc.SelectSingleNode("configuration/appSettings/add[@key='OutputFile']");

                    if (isTracingOn && outFileNode != null && !string.IsNullOrEmpty(outFileNode.InnerText) && !System.IO.Directory.Exists(outFileNode.InnerText))
                    {
                        System.IO.Directory.CreateDirectory(outFileNode.InnerText);
                    }

                    traceFilePathPrefix = outFileNode.InnerText.EndsWith(@"\") ? outFileNode.InnerText + @"SafeBoxDebug.txt" : outFileNode.InnerText + @"\SafeBoxDebug.txt";

                    try
                    {
                        FileInfo fileInfo = new FileInfo(traceFilePathPrefix);
                        if (fileInfo.Length > 50000000)
                        {
                            File.Delete(traceFilePathPrefix);
                        }
                    }
                    catch { }
                }
            }
            catch
            {
                isTracingOn = false;
                traceFilePathPrefix = string.Empty;
            }
        }
        #endregion
    }
}
