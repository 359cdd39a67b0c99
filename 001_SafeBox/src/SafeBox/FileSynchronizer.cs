using System;
using System.Collections.Generic;

namespace SafeBox
{
    /// <summary>
    /// The one object the class factory hands to the GUI and the shell extension; it holds the
    /// settings that Utils reads and writes.
    /// </summary>
    public class FileSynchronizer
    {
        public List<FolderMapping> folderMappings = new List<FolderMapping>();
        public string USERNAME = string.Empty;
        public string PASSWORD = string.Empty;
        public bool passwordIsPlain = false;
        public bool autosync = true;
    }
}
