/*
 * Holds FileWatcherHub, a container for a change callback, watchers keyed by string and a
 * pending-change record, and, in SafeBox, the per-file queues of watcher events. ActionDictionary
 * maps a file key to its list of Action entries: plain adds always append, changed adds skip a
 * type already queued, deletes drop the file's queue, and renames move the old name's queue under
 * the new name. FileData pairs an md5 string with a size.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
using System.Security.Cryptography;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using System.Windows.Forms;

internal sealed class FileWatcherHub
{
    public ChangeHandler ChangedCallback;
    private Dictionary<string, FileSystemWatcher> watchers = new Dictionary<string, FileSystemWatcher>();
    private List<string> paths = new List<string>();
    private object syncRoot = new object();

    /// <summary>
    /// A queued watcher event; OldPath is filled only for renames.
    /// </summary>
    private sealed class PendingChange
    {
        public WatcherChangeTypes ChangeType;
        public string Path;
        public string OldPath;
        public PendingChange(WatcherChangeTypes changeType, string path, string oldPath = null)
        {
            this.ChangeType = changeType;
            this.Path = path;
            this.OldPath = oldPath;
        }
    }

    public delegate void ChangeHandler(WatcherChangeTypes changeType, string path, string oldPath = null);
}

namespace SafeBox
{
    public class ActionDictionary : Dictionary<string, List<Action>>
    {
        public ActionDictionary(int capacity) : base(capacity) { }

        /// <summary>
        /// Appends even when the same type is already queued, so repeated events are all kept.
        /// </summary>
        public void AddAction(string file, WatcherChangeTypes type)
        {
            if (this.ContainsKey(file))
            {
                this[file].Add(new Action(type));
            }
            else
            {
                Action action = new Action(type);
                List<Action> actions = new List<Action>(10);
                actions.Add(action);
                this.Add(file, actions);
            }
        }
        /// <summary>
        /// The duplicate test compares only the change type: with [Changed] queued, another Changed
        /// is skipped while Created is appended.
        /// </summary>
        public void AddChangedAction(string file, WatcherChangeTypes type)
        {
            if (this.ContainsKey(file))
            {

                bool isQueued = false;
                foreach (Action action in this[file])
                {
                    if (action.type == type)
                    {
                        isQueued = true;
                    }
                }
                if (!isQueued)
                {
                    this[file].Add(new Action(type));
                }
            }
            else
            {
                Action action = new Action(type);
                List<Action> actions = new List<Action>(10);
                actions.Add(action);
                this.Add(file, actions);
            }
        }
        /// <summary>
        /// Drops every action queued for the file and adds none in their place; the type argument
        /// is not read.
        /// </summary>
        public void AddDeleteAction(string file, WatcherChangeTypes type)
        {
            if (this.ContainsKey(file))
            {
                this.Remove(file);
            }
        }
        /// <summary>
        /// With "a" holding [Created], AddRenameAction("b", Renamed, "a") leaves "b" as [Created,
        /// Renamed with info "a"] and removes "a"; an existing queue for "b" keeps its entries
        /// ahead of these.
        /// </summary>
        public void AddRenameAction(string file, WatcherChangeTypes type, string info)
        {
            List<Action> actions = new List<Action>(10);
            if (this.ContainsKey(info))
            {
                actions.AddRange(this[info]);
                this.Remove(info);
            }
            actions.Add(new Action(type, info));
            if (this.ContainsKey(file))
            {
                this[file].AddRange(actions);
            }
            else
            {
                this.Add(file, actions);
            }

            if (this.ContainsKey(info))
            {
                this.Remove(info);
            }
        }
    }
    public class FileData
    {
        public string md5;
        public Int64 size;

        public FileData(string md5, Int64 size)
        {
            this.md5 = md5;
            this.size = size;
        }

        public FileData(Int64 size)
        {
            this.size = size;
            this.md5 = String.Empty;
        }
        public FileData()
        {
            // The parameterless form stores size -1, a value no real file length has.
            this.size = -1;
            this.md5 = String.Empty;
        }
    }
    public class Action
    {
        public WatcherChangeTypes type;
        /// <summary>
        /// Holds the old name for actions built by AddRenameAction and an empty string for all
        /// others.
        /// </summary>
        public string info;
        public Action(WatcherChangeTypes type, string info)
        {
            this.type = type;
            this.info = info;
        }
        public Action(WatcherChangeTypes type)
        {
            this.type = type;
            this.info = String.Empty;
        }

    }
}
