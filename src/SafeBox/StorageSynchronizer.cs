/*
 * Propagates changes in both directions between two object storages for pairs of prefixes, one
 * prefix on each side. Change and rename events from either side, plus periodic rescans, become
 * work items that copy, rename or delete the matching object on the other side, and a tracker
 * database records what each side last held. Items are appended to a pending list; a dedicated
 * dispatcher thread moves one at a time into an active list when one of seven slots is free and no
 * active item of the same sync touches the same name, then runs it on the thread pool. A
 * completion callback reports errors and returns the slot and the item's wait handle. When a
 * side's last rescan item finishes, or a rescan lists nothing, the dispatcher queues deletions for
 * tracker entries that the rescan didn't touch. The prefix maps are guarded by locking the
 * instance, and whenever more than one of the pending list, active list and handle stack is held,
 * they are taken in that order.
 */
using System;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.Remoting.Messaging;
using Amazon.S3;

namespace SafeBox
{
    /// <summary>
    /// Implements IDisposable so that Dispose can stop the dispatcher thread, cancel running items
    /// and write the storages' context properties back to the tracker. The constructor starts that
    /// thread, so an instance that is never disposed keeps it running.
    /// </summary>
    public class StorageSynchronizer : IDisposable
    {       
        private sealed class SyncWorkItem
        {
            /// <summary>
            /// Id of the prefix pair from the tracker. The dispatcher compares names only between
            /// items with the same id, and CancelSync finds items by it.
            /// </summary>
            public int syncId;
            /// <summary>
            /// Object name relative to its side's prefix, with '/' separators. The tracker keys
            /// entries by this name, and the conflict check compares it without regard to case.
            /// </summary>
            public string syncName;
            /// <summary>
            /// For renames, the old name relative to the prefix; null for plain changes.
            /// </summary>
            public string previousName;
            /// <summary>
            /// Full name on the other side: the counterpart prefix followed by syncName.
            /// </summary>
            public string targetPath;
            /// <summary>
            /// For renames, the place where the old name sits on the other side; that object is
            /// renamed, or deleted after a fallback copy.
            /// </summary>
            public string previousTargetPath;
            public IObjectStorage sourceStorage;
            /// <summary>
            /// Either 0 or 1, an index into syncLocations; it also selects the per-side tracker
            /// entries and rescan counters.
            /// </summary>
            public int sourceIndex;
            public IObjectStorage targetStorage;
            /// <summary>
            /// The other index, 1 when sourceIndex is 0 and 0 otherwise.
            /// </summary>
            public int targetIndex;            
            public SynchObjectInfo objectInfo;
            /// <summary>
            /// Holds the pre-rename info for renames and null otherwise. The conflict check uses a
            /// non-null value to know that previousName is meaningful.
            /// </summary>
            public SynchObjectInfo oldObjectInfo;
            public ObjectChangeType changeType;
            public DateTime queuedAtUtc;
            /// <summary>
            /// Null while queued; the dispatcher assigns one of the pooled events when the item
            /// starts. Setting it cancels the item only while the worker is in its initial wait.
            /// completeOperation resets it and returns it to the pool.
            /// </summary>
            public ManualResetEvent waitHandle;
            /// <summary>
            /// Passed by reference to PutObject so that a cancel from CancelSync or Dispose can
            /// reach a copy that is already running; each item gets its own.
            /// </summary>
            public CancelContext cancelContext;
            /// <summary>
            /// True for items queued by a rescan. Such items skip the cancel wait, stamp their
            /// tracker entry as seen, and are counted in populationCount so the stale-entry pass
            /// knows when the rescan has drained.
            /// </summary>
            public bool isTrackerSync;

            public SyncWorkItem()
            { }
            /// <summary>
            /// Stores the arguments and gives the item a fresh cancel context; waitHandle stays
            /// null until dispatch.
            /// </summary>
            public SyncWorkItem(SynchObjectInfo objectInfo, SynchObjectInfo oldObjectInfo, ObjectChangeType changeType, int syncId,
                string syncName, string previousName,            
                IObjectStorage sourceStorage, int sourceIndex,
                IObjectStorage targetStorage, int targetIndex,           
                string targetPath, string previousTargetPath,
                DateTime queuedAtUtc, bool isTrackerSync)
            {
                this.objectInfo = objectInfo;
                this.oldObjectInfo = oldObjectInfo;
                this.changeType = changeType;
                this.syncId = syncId;
                this.syncName = syncName;
                this.previousName = previousName;
                this.sourceStorage = sourceStorage;
                this.sourceIndex = sourceIndex;
                this.targetStorage = targetStorage;
                this.targetIndex = targetIndex;
                this.targetPath = targetPath;
                this.previousTargetPath = previousTargetPath;
                this.queuedAtUtc = queuedAtUtc;
                this.isTrackerSync = isTrackerSync;
                this.cancelContext = new CancelContext();
            }
        }

        /// <summary>
        /// Carried as the BeginInvoke state so that completeOperation gets the item's own
        /// activeList node and can unlink it directly instead of searching the list.
        /// </summary>
        private sealed class QueueNodeHolder
        {
            public LinkedListNode<SyncWorkItem> queueNode;

            public QueueNodeHolder(LinkedListNode<SyncWorkItem> queueNode)
            {
                this.queueNode = queueNode;
            }
        }

        /// <summary>
        /// Per-side state: the storage, plus a map from each of this side's prefixes to its
        /// counterpart prefix on the other side and the sync id. Each pair has mirror entries on
        /// both sides, which AddSyncLocation and RemoveSyncLocation keep in step.
        /// </summary>
        private sealed class StorageState
        {
            public Dictionary<string, PrefixMapping<string, int>> prefixMap;
            public IObjectStorage storage;
            public StorageState()
            {
                prefixMap = new Dictionary<string, PrefixMapping<string, int>>();
            }
            public StorageState(IObjectStorage storage)
                : this()
            {
                this.storage = storage;
            }

            /// <summary>
            /// In every use here, the key holds the counterpart prefix and the value holds the sync
            /// id.
            /// </summary>
            public sealed class PrefixMapping<TKey, TValue>
            {
                private TKey key;
                private TValue value;

                public PrefixMapping()
                { }

                public PrefixMapping(TKey key, TValue value)
                {
                    SetKey(key);
                    SetValue(value);
                }

                public TKey GetKey()
                {
                    return key;
                }

                public void SetKey(TKey key)
                {
                    this.key = key;
                }

                public TValue GetValue()
                {
                    return value;
                }

                public void SetValue(TValue value)
                {
                    this.value = value;
                }
            }
        }
        /// <summary>
        /// Index 0 holds storage1 and index 1 holds storage2. These indices are the side numbers
        /// used by work items, by the tracker and by the per-side arrays below.
        /// </summary>
        private StorageState[] syncLocations = new StorageState[2];

        // Starts with a handler that does nothing, so that progress can be reported before anyone
        // subscribes.
        private UpdateProgressHandler updateProgress = delegate { };
        /// <summary>
        /// The tracker's database path. The worker refuses to sync a local object with this exact
        /// name, compared without regard to case.
        /// </summary>
        private string m_progressFilePath;
        /// <summary>
        /// A state folder beside the database that the worker likewise refuses to sync.
        /// </summary>
        private string m_progressFolderPath;
        /// <summary>
        /// Per side, set when that side's rescan has drained or found nothing. The dispatcher
        /// answers it by queuing deletions for tracker entries that the rescan didn't touch.
        /// </summary>
        private AutoResetEvent[] populationEvents;
        /// <summary>
        /// Per side, the number of rescan items that are queued or running. It is raised before an
        /// item is queued and lowered when one completes or is cancelled. repopulateSync won't
        /// start a new rescan while it is above zero.
        /// </summary>
        private int[] populationCount;
        /// <summary>
        /// Per side, the UTC time at which the latest rescan began. In the stale-entry pass,
        /// tracker entries touched before this time count as missing.
        /// </summary>
        private DateTime[] repopulate_time;
        /// <summary>
        /// Per side, blocks the stale-entry pass. It is set when a sync pair is removed or re-added
        /// and when a rescan fails, and it is cleared only when a new rescan of that side begins.
        /// </summary>
        private bool[] getBadItems = new bool[2];
        /// <summary>
        /// Database of what each side last held for each sync and relative name, including
        /// checksums and touch times, plus storage properties kept between runs.
        /// </summary>
        private ObjectStorageTracker tracker;

        #region todo_list
        private sealed class PendingList : LinkedList<SyncWorkItem> { }

        /// <summary>
        /// Items waiting to start, oldest first; guarded by locking the list itself.
        /// </summary>
        private PendingList todoList = new PendingList();

        private Semaphore todo_count = new Semaphore(0, Int32.MaxValue);
        private Semaphore population_count = new Semaphore(0, Int32.MaxValue);   

        /// <summary>
        /// Seven slots, one for each item that may run at once. The dispatcher takes a slot before
        /// trying to start an item and gives it back if nothing starts; completeOperation gives it
        /// back when an item ends.
        /// </summary>
        private Semaphore activeCount = new Semaphore(7, 7);
        #endregion

        /// <summary>
        /// Items started and not yet completed. The dispatcher checks each pending item against
        /// this list for name conflicts.
        /// </summary>
        private PendingList activeList = new PendingList();
        /// <summary>
        /// Pool of reusable events, one per slot, filled by the constructor; each started item
        /// takes one as its waitHandle.
        /// </summary>
        private Stack<ManualResetEvent> activeEvents = new Stack<ManualResetEvent>(7);
        /// <summary>
        /// Signalled by Dispose. It is the last handle in both dispatcher wait lists, and it makes
        /// the dispatcher thread return.
        /// </summary>
        private ManualResetEvent worker_finish_event = new ManualResetEvent(false);
        /// <summary>
        /// Signalled by SynchronizeNow and AddSyncLocation to request a rescan of both sides.
        /// </summary>
        private AutoResetEvent populationEvent = new AutoResetEvent(false);
        /// <summary>
        /// Manual-reset flag meaning that the pending list may hold startable items. It is set
        /// whenever an item is queued or completes, and the dispatcher resets it when a full pass
        /// starts nothing.
        /// </summary>
        private ManualResetEvent activeEvent = new ManualResetEvent(false);
        /// <summary>
        /// Message of the exception the worker throws for excluded local files; completeOperation
        /// swallows that exception.
        /// </summary>
        private readonly string cannotSyncMessage = "Cannot sync this file";

        /// <summary>
        /// Signature for running the worker through delegate BeginInvoke, which puts
        /// processingThread(op) on the thread pool and calls completeOperation when it ends.
        /// </summary>
        private delegate void WorkItemCallback(SyncWorkItem operation);
        private Thread queueProcessor;

        public StorageSynchronizer(IObjectStorage storage1, IObjectStorage storage2, string syncDatabasePath = null)
        {
            // Both storages feed the same handlers, which tell the sides apart by comparing the
            // sender with syncLocations[0].storage.
            storage1.Changed += new ObjectChangedHandler(ObjectChanged);
            storage1.Renamed += new ObjectRenamedHandler(ObjectRenamed);

            storage2.Changed += new ObjectChangedHandler(ObjectChanged);
            storage2.Renamed += new ObjectRenamedHandler(ObjectRenamed);

            syncLocations[0] = new StorageState(storage1);
            syncLocations[1] = new StorageState(storage2);

            string clientFilesPath = syncDatabasePath;

            // When no path is given, a fixed subfolder of the user's local application data folder
            // holds the database and its state folder.
            if (String.IsNullOrEmpty(clientFilesPath))
            {
                clientFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\JungleDisk";
            }

            Directory.CreateDirectory(clientFilesPath);
            m_progressFilePath = clientFilesPath + @"\SafeBox.db";
            m_progressFolderPath = clientFilesPath + @"\changeDetectorState";

            clientFilesPath += @"\SafeBox.db";
            // The tracker opens the same path that is stored in m_progressFilePath.
            tracker = new ObjectStorageTracker(clientFilesPath);

            populationEvents = new AutoResetEvent[2];

            for (int i = 0; i < populationEvents.Length; i++)
            {
                populationEvents[i] = new AutoResetEvent(false);
            }

            populationCount = new int[2];
            repopulate_time = new DateTime[2];

            for (int i = 0; i < repopulate_time.Length; i++)
            {
                // Until the first rescan sets it, each side's cutoff lies a year in the past.
                repopulate_time[i] = DateTime.Now.AddYears(-1);
            }

            // Starts the dispatcher loop, which runs until Dispose signals worker_finish_event.
            queueProcessor = new Thread(new ThreadStart(processingThread));
            queueProcessor.Start();

            // Properties saved by an earlier Dispose are handed to both storages.
            NameValueCollection collection = tracker.GetProperties();

            storage1.SetContextInformation(collection);
            storage2.SetContextInformation(collection);

            for (int i = 0; i < 7; i++)
            {
                // Seven events match the seven slots in activeCount. Each pop happens while
                // holding a slot and each push happens before that slot is released, so the stack
                // has a handle whenever a slot is held.
                activeEvents.Push(new ManualResetEvent(false));
            }
        }

        /// <summary>
        /// Stops the dispatcher first, so that nothing new becomes active. It then cancels every
        /// active item, waiting or running, and waits up to five minutes per slot for all seven
        /// slots to come back. Only after that are the storage context properties saved.
        /// </summary>
        public void Dispose()
        {
            // The dispatcher is stopped first so that no item can move into activeList while the
            // items below are being cancelled.
            worker_finish_event.Set();
            queueProcessor.Join();

            lock (activeList)
            {
                foreach (SyncWorkItem operation in activeList)
                {
                    if (operation.waitHandle != null)
                    {
                        // Setting the handle stops items that are still in their 2.5-second start
                        // wait; the cancel context reaches copies that are already inside
                        // PutObject.
                        operation.waitHandle.Set();
                    }
                    operation.cancelContext.Cancel();
                }
            }

            int slotsBack = 0;
            for (int i = 0; i < 7; i++)
            {
                if (activeCount.WaitOne(300000, false))
                {
                    slotsBack++;
                }
            }

            // An operation still running gives its slot back when it ends, so the semaphore stays
            // open for it.
            if (slotsBack == 7)
            {
                activeCount.Close();
            }

            for (int i = 0; i < syncLocations.Length; i++)
            {
                tracker.SetProperties(syncLocations[i].storage.GetContextInformation());
            }
        }

        /*
         * Handle doing the syncing.
         */
        public void SynchronizeNow()
        {
            // Wakes the dispatcher through populationEvent, which rescans both sides; the call
            // returns without waiting for the rescan.
            populationEvent.Set();
        }

        public void AddSyncLocation(string storage1Prefix, string storage2Prefix)
        {
            Utils.DbgOut("storage1Prefix = " + storage1Prefix + "; storage2Prefix = " + storage2Prefix, null, false);

            int syncId;            
            bool syncIdIsNew; 

            lock (this)
            {
                // CreateSync reports the pair's id and whether the tracker had to create it. An
                // existing id means that earlier work for the pair may still be queued or running.
                tracker.CreateSync(storage1Prefix, syncLocations[0].storage.IsCaseSensitive, 
                    storage2Prefix, syncLocations[1].storage.IsCaseSensitive, out syncId, out syncIdIsNew);

                if (!syncIdIsNew)
                {
                    // This is here to make it easy to change the sync algorithm later. If code is added
                    // to detect sync's linking new and established sync targets then getBadItems can be removed
                    // and this code removed.
                    getBadItems[0] = true;
                    getBadItems[1] = true;

                    // Queued items of the pair are dropped and running ones cancelled before the
                    // mappings are rebuilt; the rescan requested at the end queues fresh work.
                    CancelSync(syncId);
                }

                // Check if we are clobbering an existing sync, and remove existing sync references.
                bool issuePopulation_0 = true;
                bool issuePopulation_1 = true;

                // If a prefix is already mapped, its old counterpart on the other side loses its
                // notification and map entry, and the prefix keeps its existing notification.
                // Re-adding the same pair A and B: side 0 finds A mapped to B, so B's notification
                // and side-1 entry are removed. Side 1 then no longer has B, so B is registered
                // again, and the maps end as A to B and B to A.
                StorageState.PrefixMapping<string, int> pair;
                if( syncLocations[0].prefixMap.TryGetValue(storage1Prefix, out pair))
                {
                    issuePopulation_0 = false;
                    syncLocations[1].storage.RemoveObjectChangeNotification(pair.GetKey());
                    syncLocations[1].prefixMap.Remove(pair.GetKey());
                }

                if (syncLocations[1].prefixMap.TryGetValue(storage2Prefix, out pair))
                {
                    issuePopulation_1 = false;
                    syncLocations[0].storage.RemoveObjectChangeNotification(pair.GetKey());
                    syncLocations[0].prefixMap.Remove(pair.GetKey());
                }

                // Both maps get mirror entries with the same sync id, which ObjectChanged and
                // ObjectRenamed use to tag items.
                syncLocations[0].prefixMap[storage1Prefix] = new StorageState.PrefixMapping<string, int>(storage2Prefix, syncId);
                syncLocations[1].prefixMap[storage2Prefix] = new StorageState.PrefixMapping<string, int>(storage1Prefix, syncId);

                if (issuePopulation_0)
                {
                    syncLocations[0].storage.AddObjectChangeNotification(storage1Prefix);
                }

                if (issuePopulation_1)
                {
                    syncLocations[1].storage.AddObjectChangeNotification(storage2Prefix);
                }
            }

            // Signalled after the lock is released. The dispatcher then rescans both sides,
            // listing every prefix of each side and queuing what it finds.
            populationEvent.Set();
            Utils.DbgOut("done calling StorageSyncManager.AddSyncLocation", null, false);
        }

        public void RemoveSyncLocation(string storage1Prefix, string storage2Prefix)
        {
            // A negative id means the tracker has no such pair, and nothing is changed.
            int syncId = tracker.GetSyncId(storage1Prefix, syncLocations[0].storage.IsCaseSensitive,
                storage2Prefix, syncLocations[1].storage.IsCaseSensitive);

            if (syncId < 0)
            {
                return;
            }

            lock (this)
            {
                // Blocks the stale-entry pass for both sides until each one is rescanned.
                getBadItems[0] = true;
                getBadItems[1] = true;

                CancelSync(syncId);

                syncLocations[0].storage.RemoveObjectChangeNotification(storage1Prefix);
                syncLocations[0].prefixMap.Remove(storage1Prefix);

                syncLocations[1].storage.RemoveObjectChangeNotification(storage2Prefix);
                syncLocations[1].prefixMap.Remove(storage2Prefix);

                // The tracker record goes last, after the pair's queued items are gone and its
                // running ones have been told to cancel.
                tracker.DeleteSync(storage1Prefix, syncLocations[0].storage.IsCaseSensitive, storage2Prefix, syncLocations[1].storage.IsCaseSensitive);
            }
        }

        public void CancelSync(int syncId)
        {
            LinkedListNode<SyncWorkItem> node;
            LinkedListNode<SyncWorkItem> node_next;
            lock (todoList)
            {
                lock (activeList)
                {
                    for (node = todoList.First; node != null; node = node_next)
                    {
                        // The next node is read before any removal, because a removed node's Next
                        // is null.
                        node_next = node.Next;

                        if (node.Value.syncId == syncId)
                        {
                            todoList.Remove(node);

                            // A dropped rescan item is no longer waited for by its side's next rescan.
                            if (node.Value.isTrackerSync)
                            {
                                Interlocked.Decrement(ref populationCount[node.Value.sourceIndex]);
                            }
                        }
                    }

                    foreach (SyncWorkItem operation in activeList)
                    {
                        if (operation.syncId == syncId)
                        {
                            // Running items are only flagged through their cancel context. Their
                            // wait handle is left alone, and they stay in activeList until
                            // completeOperation removes them.
                            operation.cancelContext.Cancel();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handler for both storages' Changed events; items queued from events are never rescan
        /// items.
        /// </summary>
        public void ObjectChanged(object source, SynchObjectInfo objectInfo, ObjectChangeType changeType)
        {
            ObjectChanged(source, objectInfo, changeType, false);
        }

        public void ObjectChanged(object source, SynchObjectInfo objectInfo, ObjectChangeType changeType, bool trackerSync)
        {
            // Any sender other than the first storage is treated as side 1.
            int source_idx = (source == syncLocations[0].storage) ? 0 : 1;
            int target_idx = (source_idx == 0) ? 1 : 0;

            string target_postfix;
            string target_prefix;
            int syncId = -1;

            IObjectStorage source_storage;
            IObjectStorage target_storage;
            StorageState source_sync;

            source_storage = syncLocations[source_idx].storage;
            target_storage = syncLocations[target_idx].storage;
            source_sync = syncLocations[source_idx];

            syncId = -1;
            target_postfix = null;
            target_prefix = null;

            lock (this)
            {
                // Finds the first prefix of this side, in the map's enumeration order, that begins
                // the object name, compared with or without case as the source storage reports.
                // Example: prefix C:\Docs\ mapped to backup/docs/, and object C:\Docs\a\b.txt. The
                // postfix after 8 characters is a\b.txt, which becomes syncName a/b.txt, and
                // targetPath is backup/docs/a/b.txt.
                foreach (KeyValuePair<string, StorageState.PrefixMapping<string, int>> pair in source_sync.prefixMap)
                {
                    if (objectInfo.name.Length >= pair.Key.Length)
                    {
                        if (String.Equals(pair.Key, objectInfo.name.Substring(0, pair.Key.Length),
                            source_sync.storage.IsCaseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase))
                        {
                            target_postfix = objectInfo.name.Substring(pair.Key.Length).Replace('\\', '/');
                            target_prefix = pair.Value.GetKey().Replace('\\', '/') + target_postfix;
                            syncId = pair.Value.GetValue();

                            break;
                        }
                    }
                }
            }

            // Objects outside every registered prefix are ignored, and a rescan item for them is
            // not counted.
            if (syncId == -1)
            {
                return;
            }

            if (trackerSync)
            {
                // Counted before the item is queued, so a fast completion can't bring the count to
                // zero before it was raised.
                Interlocked.Increment(ref populationCount[source_idx]);
                Utils.DbgOut("Incrementing populationCount[" + source_idx.ToString() + "] to " + populationCount[source_idx]
                    + "  name: " + objectInfo.name,
                    null, false);
            }

            lock (todoList)
            {
                todoList.AddLast(new SyncWorkItem(objectInfo, null, changeType, syncId,
                    target_postfix, null,
                    source_storage, source_idx,
                    target_storage, target_idx,
                    target_prefix, null,
                    DateTime.UtcNow, trackerSync));
            }

            todo_count.Release();
            // Wakes the dispatcher to look at the pending list.
            activeEvent.Set();
        }

        /// <summary>
        /// Handler for Renamed events; it queues one Renamed item for the other side.
        /// </summary>
        public void ObjectRenamed(object source, SynchObjectInfo newObjectInfo, SynchObjectInfo oldObjectInfo)
        {
            Utils.DbgOut("ObjectRenamed oldObjectInfo.name" + oldObjectInfo.name + " newObjectInfo.name: " + newObjectInfo.name, null, false);

            int source_idx = (source == syncLocations[0].storage) ? 0 : 1;
            int target_idx = (source_idx == 0) ? 1 : 0;

            IObjectStorage source_storage = syncLocations[source_idx].storage;
            IObjectStorage target_storage = syncLocations[target_idx].storage;
            StorageState source_sync = syncLocations[source_idx];

            int syncId = -1;

            string target_postfix = null;
            string target_prefix = null;

            string source_postfix = null;
            string source_prefix = null;

            // Stops at the first mapping that either name falls under. The new name fills syncName
            // and targetPath, and the old name fills previousName and previousTargetPath.
            // Whichever name isn't under that mapping leaves its pair null, and the sync id comes
            // from that mapping.
            lock (this)
            {
                foreach (KeyValuePair<string, StorageState.PrefixMapping<string, int>> pair in source_sync.prefixMap)
                {
                    if (newObjectInfo.name.Length >= pair.Key.Length)
                    {
                        if (String.Equals(pair.Key, newObjectInfo.name.Substring(0, pair.Key.Length),
                            source_sync.storage.IsCaseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase))
                        {
                            syncId = pair.Value.GetValue();
                            target_postfix = newObjectInfo.name.Substring(pair.Key.Length).Replace('\\', '/');
                            target_prefix = pair.Value.GetKey().Replace('\\', '/') + target_postfix;
                        }
                    }

                    if (oldObjectInfo.name.Length >= pair.Key.Length)
                    {
                        if (String.Equals(pair.Key, oldObjectInfo.name.Substring(0, pair.Key.Length),
                            source_sync.storage.IsCaseSensitive ? StringComparison.InvariantCulture : StringComparison.InvariantCultureIgnoreCase))
                        {
                            syncId = pair.Value.GetValue();
                            source_postfix = oldObjectInfo.name.Substring(pair.Key.Length).Replace('\\', '/');
                            source_prefix = pair.Value.GetKey().Replace('\\', '/') + source_postfix;
                            break;
                        }
                    }

                    if (syncId >= 0)
                    {
                        break;
                    }
                }
            }

            if (syncId < 0)
            {
                return;
            }

            {
                lock (todoList)
                {
                    DateTime time = DateTime.UtcNow;

                    // Queued as a Renamed item that carries both infos, never as a rescan item.
                    todoList.AddLast(new SyncWorkItem(newObjectInfo, oldObjectInfo, ObjectChangeType.Renamed, syncId,
                        target_postfix, source_postfix,
                        source_storage, source_idx,
                        target_storage, target_idx,
                        target_prefix, source_prefix,
                        time, false));
                }

                todo_count.Release();
                activeEvent.Set();
            }
        }

        /// <summary>
        /// Copies one object by streaming it from the source into the target, passing the item's
        /// cancel context to PutObject. Any failure, a cancel included, closes the stream, is
        /// logged and is rethrown, so the caller skips recording the target as up to date.
        /// </summary>
        private void doSyncOperation(IObjectStorage source, string source_name, IObjectStorage target, string target_name,
            SyncWorkItem operation)
        {
            Stopwatch time = Stopwatch.StartNew();
            Stream objStream = null;
            NameValueCollection props = null;
            FileAttributes fileAttr = 0;

            try
            {
                source.GetObject(source_name, out objStream, out props, out fileAttr);

                // I see no reason to make this async. If we need it to be async later it should be relatively easy to put this into a backgroundworker.
                target.PutObject(target_name, objStream, props, ref operation.cancelContext, fileAttr);

                // A cancelled put stores nothing, so the copy must not count as done.
                if (operation.cancelContext.IsCancelled)
                {
                    throw new OperationCanceledException();
                }

                try
                {
                    // Close errors after a finished put are ignored so that a copy that succeeded
                    // still counts as done.
                    objStream.Close();
                }
                catch (Exception)
                {
                }

                Utils.DbgOut("Success synchronizing from source: " + source.ToString() + " to target: " + target.ToString() + "  Elapsed ms: "
                    + time.ElapsedMilliseconds + " File: " + target_name, null, false);
            }
            catch (Exception e)
            {
                if (objStream != null)
                {
                    objStream.Close();
                }

                Utils.DbgOut("Error synchronizing from source: " + source.ToString() + " to target: " + target.ToString() + "  Elapsed ms: "
                    + time.ElapsedMilliseconds + " File: " + target_name + "  Error: " + e.Message + e.StackTrace, null, false);

                throw;
            }
        }

        /// <summary>
        /// Runs one item on a pool thread. A rescan item first stamps its tracker entry; any other
        /// item waits up to 2.5 seconds on its handle and returns at once if signalled. The item
        /// then deletes, renames, or compares and copies. Exceptions reach completeOperation
        /// through EndInvoke.
        /// </summary>
        private void processingThread(SyncWorkItem op)
        {
            ObjectStorageTracker.ObjectTrackingInfo source_tracker = null;
            ObjectStorageTracker.ObjectTrackingInfo target_tracker = null;
            DateTime operation_start;

            Utils.DbgOut("starting operation on file: " + op.objectInfo.name + "   todoList.Count: " + todoList.Count
                + "   trackerSync: " + op.isTrackerSync, null, false);


            if (op.isTrackerSync)
            {
                source_tracker = new ObjectStorageTracker.ObjectTrackingInfo(op.syncId, op.syncName, op.sourceIndex, op.objectInfo);

                operation_start = DateTime.UtcNow;
                Utils.DbgOut("SYNC ADDED: objectInfo.Name: " + op.objectInfo.name + " time = " + operation_start.ToString(), null, false);
                // The touch time marks the entry as present in this rescan; releaseItems later
                // treats entries touched before repopulate_time as gone.
                tracker.TouchObject(source_tracker, operation_start, op.sourceStorage.IsCaseSensitive);
            }
            else
            {
                // The wait gives a newer event on the same name the chance to supersede this one,
                // because the dispatcher sets this handle when a newer item conflicts with it.
                if (op.waitHandle.WaitOne(2500, false))
                {
                    //handle the cancel
                    Utils.DbgOut("sync job for file: " + op.objectInfo.name + " was cancelled before starting!", null, false);
                    return;
                }

            }

            //make sure we are not doing dumb syncs.
            if (op.sourceStorage.GetType() == typeof(LocalObjectStorage))
            {
                // Local object names are used as file paths, so their attributes are read from
                // disk. Throwing ends the item with no action taken.
                FileInfo fileInfo = new FileInfo(op.objectInfo.name);
                if ((fileInfo.Attributes & FileAttributes.Hidden) != 0 && op.objectInfo.name.ToLower().EndsWith(".jdt"))
                {
                    throw new Exception(cannotSyncMessage);
                }


                // Whole-name match, without regard to case, against the tracker's own database and
                // its state folder.
                if (String.Compare(op.objectInfo.name, m_progressFilePath, true) == 0)
                {
                    throw new Exception(cannotSyncMessage);
                }
                
                if (String.Compare(op.objectInfo.name, m_progressFolderPath, true) == 0)
                {
                    throw new Exception(cannotSyncMessage);
                }
                
            }

            //=============================================================================
            //
            //  DELETE
            //
            //=============================================================================
            // A replaced local file raises Deleted and Created in either order. A local delete
            // whose file exists when it runs falls through to EVERYTHING ELSE as a change.
            if (op.changeType == ObjectChangeType.Deleted
                && !(op.sourceStorage.GetType() == typeof(LocalObjectStorage) && File.Exists(op.objectInfo.name)))
            {
                try
                {
                    updateProgress(op.objectInfo.name, CURRENT_ACTION_TYPE.DELETE, CURRENT_ACTION_STAGE.START);

                    // A folder is deleted on the target recursively, and tracker entries on both
                    // sides under the folder name are dropped.
                    if (op.objectInfo.isDir)
                    {
                        op.targetStorage.DeleteObject(op.targetPath, true);

                        // A trailing '/' is added unless already present, so folder a/b is matched
                        // as a/b/.
                        string postfix = op.syncName.EndsWith("/") ? op.syncName : op.syncName + "/";
                        tracker.DeleteObjectsLike(op.syncId, op.sourceIndex, postfix, op.sourceStorage.IsCaseSensitive);
                        tracker.DeleteObjectsLike(op.syncId, op.targetIndex, postfix, op.targetStorage.IsCaseSensitive);
                    }
                    else
                    {
                        op.targetStorage.DeleteObject(op.targetPath, false);

                        // Both sides' tracker entries for the name are removed only after the
                        // target delete returns; if the delete throws, they stay.
                        tracker.DeleteObject(op.syncId, op.sourceIndex, op.syncName, op.sourceStorage.IsCaseSensitive);
                        tracker.DeleteObject(op.syncId, op.targetIndex, op.syncName, op.targetStorage.IsCaseSensitive);
                    }
                    updateProgress(op.objectInfo.name, CURRENT_ACTION_TYPE.DELETE, CURRENT_ACTION_STAGE.END_SUCCESS);
                }
                catch (Exception)
                {
                    updateProgress(op.objectInfo.name, CURRENT_ACTION_TYPE.DELETE, CURRENT_ACTION_STAGE.END_ERROR);
                    throw;
                }
            }

            //=============================================================================
            //
            //  RENAME
            //
            //=============================================================================

            else if (op.changeType == ObjectChangeType.Renamed)
            {
                try
                {
                    updateProgress(op.objectInfo.name, CURRENT_ACTION_TYPE.RENAME, CURRENT_ACTION_STAGE.START);

                    // Tracker entries are looked up under the old relative name on each side
                    // before the target is touched.
                    source_tracker = tracker.GetObjectInformation(op.syncId, op.sourceIndex, op.previousName, op.sourceStorage.IsCaseSensitive);

                    target_tracker =
                        tracker.GetObjectInformation(op.syncId, op.targetIndex, op.previousName, op.targetStorage.IsCaseSensitive);

                    try
                    {
                        // If the target storage can't rename, the object is copied fresh from the
                        // source's new name and the old target object is deleted. A failure in
                        // either step goes to the outer handler.
                        op.targetStorage.RenameObject(op.previousTargetPath, op.targetPath);
                    }
                    catch (Exception)
                    {
                        doSyncOperation(op.sourceStorage, op.objectInfo.name, op.targetStorage, op.targetPath, op);
                        op.targetStorage.DeleteObject(op.previousTargetPath, false);
                    }

                    // An existing entry is re-keyed: its old-name row is deleted and it is saved
                    // under the new name with its recorded info. With no entry, one is built from
                    // the event's new info.
                    if (source_tracker != null)
                    {
                        tracker.DeleteObject(op.syncId, op.sourceIndex, op.previousName, op.sourceStorage.IsCaseSensitive);
                        source_tracker.syncName = op.syncName;
                    }
                    else
                    {
                        source_tracker = new ObjectStorageTracker.ObjectTrackingInfo(op.syncId, op.syncName, op.sourceIndex, op.objectInfo);
                    }

                    tracker.SetObjectInformation(source_tracker);

                    // The target's entry is handled the same way, and a missing one is also built
                    // from the source's new info.
                    if (target_tracker != null)
                    {
                        tracker.DeleteObject(op.syncId, op.targetIndex, op.previousName, op.targetStorage.IsCaseSensitive);
                        target_tracker.syncName = op.syncName;
                    }
                    else
                    {
                        target_tracker = new ObjectStorageTracker.ObjectTrackingInfo(op.syncId, op.syncName, op.targetIndex, op.objectInfo);
                    }

                    tracker.SetObjectInformation(target_tracker);
                    updateProgress(op.objectInfo.name, CURRENT_ACTION_TYPE.RENAME, CURRENT_ACTION_STAGE.END_SUCCESS);
                }
                catch (Exception)
                {
                    updateProgress(op.objectInfo.name, CURRENT_ACTION_TYPE.RENAME, CURRENT_ACTION_STAGE.END_ERROR);
                    throw;
                }
            }

            //=============================================================================
            //
            //  EVERYTHING ELSE
            //
            //=============================================================================

            else
            {
                // Both sides' last recorded state is fetched by relative name. A missing target
                // entry is filled from the target storage's checksum when the object already
                // exists there, so an object already present is compared below rather than copied
                // outright.
                source_tracker = tracker.GetObjectInformation(op.syncId, op.sourceIndex, op.syncName, op.sourceStorage.IsCaseSensitive);
                target_tracker =
                    tracker.GetObjectInformation(op.syncId, op.targetIndex, op.syncName, op.targetStorage.IsCaseSensitive);

                if (target_tracker == null)
                {
                    SynchObjectInfo t = op.targetStorage.GetObjectInformation(op.targetPath, SynchObjectInfo.InfoType.Md5);

                    if (t != null)
                    {
                        target_tracker = new ObjectStorageTracker.ObjectTrackingInfo(op.syncId, op.syncName, op.targetIndex, t);

                        tracker.SetObjectInformation(target_tracker);
                    }
                }

                // Without a source checksum, the tracker's checksum is reused only if size matches
                // and lastModified differs by less than a second. Otherwise the full info is
                // fetched from the source.
                if ((op.objectInfo.infoTypeMask & SynchObjectInfo.InfoType.Md5) == 0)
                {
                    if (source_tracker != null &&
                            (source_tracker.objectInfo.infoTypeMask & SynchObjectInfo.InfoType.All) == SynchObjectInfo.InfoType.All &&
                            (op.objectInfo.infoTypeMask & (SynchObjectInfo.InfoType.Size | SynchObjectInfo.InfoType.LastModified)) == (SynchObjectInfo.InfoType.Size | SynchObjectInfo.InfoType.LastModified) &&
                            source_tracker.objectInfo.size == op.objectInfo.size &&
                            Math.Abs((source_tracker.objectInfo.lastModified - op.objectInfo.lastModified).TotalSeconds) < 1)
                    {
                        op.objectInfo.infoTypeMask |= SynchObjectInfo.InfoType.Md5;
                        op.objectInfo.md5 = source_tracker.objectInfo.md5;
                    }
                    else
                    {
                        // Otherwise the source is asked for all info; each field it returns
                        // overwrites the event's value, and its flag is added to the mask.
                        SynchObjectInfo newInf = op.sourceStorage.GetObjectInformation(op.objectInfo.name, SynchObjectInfo.InfoType.All);
                        if (newInf != null)
                        {
                            if ((newInf.infoTypeMask & SynchObjectInfo.InfoType.Md5) != 0)
                            {
                                op.objectInfo.md5 = newInf.md5;
                            }

                            if ((newInf.infoTypeMask & SynchObjectInfo.InfoType.Size) != 0)
                            {
                                op.objectInfo.size = newInf.size;
                            }

                            if ((newInf.infoTypeMask & SynchObjectInfo.InfoType.LastModified) != 0)
                            {
                                op.objectInfo.lastModified = newInf.lastModified;
                            }

                            op.objectInfo.infoTypeMask |= newInf.infoTypeMask;
                        }
                    }
                }

                // With no checksum to be had, the item ends here without copying or updating the
                // tracker.
                if ((op.objectInfo.infoTypeMask & SynchObjectInfo.InfoType.Md5) == 0)
                {
                    return;
                }


                // copyItem decides whether to copy. When ageTracker is false, the copy goes to an
                // .rc name beside the target instead of over it.
                bool copyItem = false;
                bool ageTracker = true;

                if (target_tracker != null)
                {
                    // The target entry has no checksum, so one is requested from the target. If it
                    // comes back with a checksum, that is filled in for the comparison below; if
                    // it comes back without one, the .rc naming is chosen; if nothing comes back,
                    // the object is copied.
                    if ((target_tracker.objectInfo.infoTypeMask & SynchObjectInfo.InfoType.Md5) == 0)
                    {
                        SynchObjectInfo targetFileInfo = op.targetStorage.GetObjectInformation(target_tracker.objectInfo.name, SynchObjectInfo.InfoType.Md5);

                        if (targetFileInfo != null)
                        {
                            if ((targetFileInfo.infoTypeMask & SynchObjectInfo.InfoType.Md5) != 0)
                            {
                                target_tracker.objectInfo.md5 = targetFileInfo.md5;
                            }
                            else
                            {
                                ageTracker = false;
                            }
                        }
                        else
                        {
                            copyItem = true;
                        }
                    }

                    // Checksums are compared without regard to case, and a source that differs
                    // from the target is copied. If the tracker's last source checksum also
                    // differs from the target's, the copy gets the .rc name. Example: recorded
                    // source X, target Y, current source Z gives a copy to .rc; recorded source Y,
                    // target Y, current Z overwrites the target.
                    if ((op.objectInfo.infoTypeMask & SynchObjectInfo.InfoType.Md5) != 0 &&
                        (target_tracker.objectInfo.infoTypeMask & SynchObjectInfo.InfoType.Md5) != 0 &&
                        (op.objectInfo.md5.ToLower() != target_tracker.objectInfo.md5.ToLower()))
                    {
                        copyItem = true;
                        Utils.DbgOut("Target file appears changed.", null, false);

                        if (source_tracker != null &&
                            (source_tracker.objectInfo.infoTypeMask & SynchObjectInfo.InfoType.Md5) != 0 &&
                            source_tracker.objectInfo.md5.ToLower() != target_tracker.objectInfo.md5.ToLower())
                        {
                            ageTracker = false;
                        }
                    }
                }
                else
                {
                    // There is no target entry and no object on the target, so the object is
                    // copied.
                    copyItem = true;
                }

                

                // The source entry is saved with the fresh info before copying, so it is recorded
                // even when the copy then fails.
                if (source_tracker == null)
                {
                    source_tracker = new ObjectStorageTracker.ObjectTrackingInfo(op.syncId, op.syncName, op.sourceIndex, op.objectInfo);
                }
                else
                {
                    source_tracker.objectInfo = op.objectInfo;
                }

                tracker.SetObjectInformation(source_tracker);

                if (copyItem)
                {
                    Utils.DbgOut("Copying " + op.objectInfo.name + " to sync target.", null, false);

                    string target_name = op.targetPath;

                    if (!ageTracker)
                    {
                        // ".rc" goes before the last dot of the file name: "docs/a.txt" becomes
                        // "docs/a.rc.txt". With no dot it goes before the last character:
                        // "docs/readme" becomes "docs/readm.rce".
                        int idx = target_name.LastIndexOf(".");
                        if (idx < 0 || idx < target_name.LastIndexOf('/'))
                        {
                            idx = target_name.Length - 1;
                        }

                        target_name = target_name.Insert(idx, ".rc");
                    }

                    CURRENT_ACTION_TYPE actionType = CURRENT_ACTION_TYPE.UNKNOWN;
                    string actionStr = string.Empty;

                    try
                    {
                        // Side 0 to side 1 is reported as an upload and the other way as a
                        // download. Uploads are named by the source object name, downloads by the
                        // target path with '/' turned into the platform separator.
                        actionType = (op.sourceIndex == 0) ? CURRENT_ACTION_TYPE.UPLOAD : CURRENT_ACTION_TYPE.DOWNLOAD;
                        actionStr = (op.sourceIndex == 0) ? op.objectInfo.name : op.targetPath.Replace('/', Path.DirectorySeparatorChar);
                        updateProgress(actionStr, actionType, CURRENT_ACTION_STAGE.START);
                        doSyncOperation(op.sourceStorage, op.objectInfo.name, op.targetStorage, target_name, op);
                        updateProgress(actionStr, actionType, CURRENT_ACTION_STAGE.END_SUCCESS);
                    }
                    catch
                    {
                        updateProgress(actionStr, actionType, CURRENT_ACTION_STAGE.END_ERROR);
                        throw;
                    }

                    // After a successful copy, the target entry records the source's info,
                    // checksum included, so the next comparison finds the two equal.
                    if (target_tracker == null)
                    {
                        target_tracker = new ObjectStorageTracker.ObjectTrackingInfo(op.syncId, op.syncName, op.targetIndex, op.objectInfo);
                    }
                    else
                    {
                        target_tracker.objectInfo = op.objectInfo;
                    }
                    tracker.SetObjectInformation(target_tracker);
                }
                else
                {
                    Utils.DbgOut("NOT Copying " + op.objectInfo.name + " to sync target.", null, false);
                }
            }
        }

        /// <summary>
        /// Runs on the pool thread after each item. EndInvoke rethrows the worker's exception.
        /// Space and connection failures are reported to progress subscribers, S3 errors are only
        /// logged, and anything else is dropped. A throwing subscriber is caught so the bookkeeping
        /// below always runs; skipping it would lose a slot and a wait handle.
        /// </summary>
        private void completeOperation(IAsyncResult ar)
        {
            AsyncResult result = (AsyncResult)ar;
            QueueNodeHolder state = (QueueNodeHolder)result.AsyncState;
            LinkedListNode<SyncWorkItem> node = state.queueNode;
            SyncWorkItem operation = node.Value;

            WorkItemCallback callback = (WorkItemCallback)result.AsyncDelegate;
            Utils.DbgOut("completing operation.", null, false);

            try
            {
                callback.EndInvoke(result);
            }
            catch (NotEnoughSpaceException nse)
            {
                Utils.DbgOut("NotEnoughSpaceException", nse, true);
                try { updateProgress(operation.targetPath, CURRENT_ACTION_TYPE.REPORT_NOT_ENOUGH_SPACE, CURRENT_ACTION_STAGE.UNKNOWN); }
                catch { }
            }
            catch (WebException we)
            {
                Utils.DbgOut("WebException", we, true);
                try { updateProgress(operation.targetPath, CURRENT_ACTION_TYPE.REPORT_BAD_CONNECTION, CURRENT_ACTION_STAGE.UNKNOWN); }
                catch { }
            }
            catch (AmazonS3Exception e)
            {
                Utils.DbgOut("AmazonS3Exception", e, true);
            }
            catch { }

            lock (activeList)
            {
                // When the last outstanding rescan item of a side finishes, the dispatcher is
                // woken to run the stale-entry pass for that side.
                if (operation.isTrackerSync)
                {
                    if (Interlocked.Decrement(ref populationCount[operation.sourceIndex]) == 0)
                    {
                        Utils.DbgOut("Setting population Event " + operation.sourceIndex.ToString() + ".", null, false);
                        populationEvents[operation.sourceIndex].Set();
                    }

                    Utils.DbgOut("Decrementing populationCount[" + operation.sourceIndex.ToString() + "] to " + populationCount[operation.sourceIndex],
                        null, false);
                }

                activeList.Remove(node);

                lock (activeEvents)
                {
                    // Reset before reuse, so a signal meant for this item can't cancel the next
                    // item that gets the handle.
                    operation.waitHandle.Reset();
                    activeEvents.Push(operation.waitHandle);
                }
            }

            // The freed slot and activeEvent let the dispatcher retry items that were held back by
            // a conflict with this one.
            activeCount.Release();
            activeEvent.Set();
        }


        /// <summary>
        /// Dispatcher loop on its own thread. WaitAny returns the lowest signalled index, so
        /// pending work at index 0 is seen before rescans. Waiting 240 seconds with nothing
        /// signalled counts as a timeout, which forces a sweep.
        /// </summary>
        private void processingThread()
        {
            WaitHandle[] todoWaitEventList = new WaitHandle[5];
            WaitHandle[] todoWaitList = new WaitHandle[5];

            // The first list waits until there may be work. When that fires, the second list swaps
            // in activeCount, so the loop blocks until a slot is free while still answering
            // rescans and shutdown. WaitAny takes only the handle it returns, so a slot is held
            // only when the second wait returns 0.
            todoWaitEventList[0] = activeEvent;
            todoWaitList[0] = activeCount;
            todoWaitEventList[1] = todoWaitList[1] = populationEvent;
            todoWaitEventList[2] = todoWaitList[2] = populationEvents[0];
            todoWaitEventList[3] = todoWaitList[3] = populationEvents[1];
            todoWaitEventList[4] = todoWaitList[4] = worker_finish_event;

            int event_id;

            // Set just over five minutes back so that the first wake-up also runs a sweep.
            DateTime lastSweep = DateTime.Now.AddSeconds(-301);

            try
            {
                while (true)
                {
                    if ((event_id = WaitHandle.WaitAny(todoWaitEventList, 240000, false)) == 4)
                    {
                        return;
                    }

                    if (event_id == 0)
                    {
                        if ((event_id = WaitHandle.WaitAny(todoWaitList, 300000, false)) == 4)
                        {
                            return;
                        }
                    }

                    Utils.DbgOut("Event_id: " + event_id.ToString(), null, false);

                    // A sweep runs on an explicit request, on a timeout, or when more than 300
                    // seconds have passed since the last one. Periodic and timeout sweeps rescan
                    // side 0 only; side 1 is rescanned only when populationEvent fired.
                    if (event_id == 1 || event_id == WaitHandle.WaitTimeout || DateTime.Now.Subtract(lastSweep).TotalSeconds > 300)
                    {
                        try
                        {
                            repopulateSync(0);

                            if (event_id == 1)
                            {
                                repopulateSync(1);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failed rescan moves both cutoffs five years back and blocks the
                            // stale-entry pass on both sides until they are rescanned.
                            repopulate_time[0] = DateTime.UtcNow.AddYears(-5);
                            repopulate_time[1] = DateTime.UtcNow.AddYears(-5);

                            getBadItems[0] = true;
                            getBadItems[1] = true;
                            Utils.DbgOut("Exception during repopulateSync operation", e, true);
                        }

                        lastSweep = DateTime.Now;

                        // Only a wake-up that holds a slot goes on to dispatch; the others loop
                        // back to waiting.
                        if (event_id != 0)
                        {
                            continue;
                        }
                    }

                    // A side's rescan has drained. Index 2 is side 0 and index 3 is side 1, and
                    // the pass uses the cutoff from when that rescan began.
                    if (event_id == 2 || event_id == 3)
                    {
                        repopulateTracker(event_id - 2, repopulate_time[event_id - 2]);
                        continue;
                    }         

                    lock (todoList)
                    {
                        lock (activeList)
                        {
                            // Starts at most one item per pass: the oldest one with no conflict.
                            // Items behind a blocked one may start before it.
                            LinkedListNode<SyncWorkItem> todoNode = todoList.First;
                            bool ready = false;

                            while (todoNode != null)
                            {
                                SyncWorkItem todoOp = todoNode.Value;

                                ready = true;

                                // iterate through the active list to see if this op conflicts with an active op.
                                LinkedListNode<SyncWorkItem> activeNode = null;
                                activeNode = activeList.First;

                                while (activeNode != null)
                                {
                                    SyncWorkItem activeOp = activeNode.Value;

                                    // Two items of the same sync conflict when either one's
                                    // current or old name matches the other's, compared without
                                    // regard to case. A conflicting pending item stays queued.
                                    if (todoOp.syncId == activeOp.syncId)
                                    {

                                        // find possible conflicts and cancel existing operations to make way for latest operation.
                                        if (String.Equals(todoOp.syncName, activeOp.syncName, StringComparison.InvariantCultureIgnoreCase)
                                            || (activeOp.oldObjectInfo != null && todoOp.oldObjectInfo != null
                                                && String.Equals(todoOp.previousName, activeOp.previousName, StringComparison.InvariantCultureIgnoreCase))
                                            || (activeOp.oldObjectInfo != null && String.Equals(todoOp.syncName, activeOp.previousName, StringComparison.InvariantCultureIgnoreCase))
                                            || (todoOp.oldObjectInfo != null && String.Equals(todoOp.previousName, activeOp.syncName, StringComparison.InvariantCultureIgnoreCase))) 
                                        {
                                            // This op is not a duplicate of what we are doing. If it was we would not need to do this again,
                                            // we were already working on it.
                                            if (!todoOp.isTrackerSync)
                                            {
                                                // if the operation is both a rename, then we do not want to cancel it.
                                                if (activeOp.changeType != ObjectChangeType.Renamed)
                                                {
                                                    if (activeOp.waitHandle != null)
                                                    {
                                                        activeOp.waitHandle.Set();
                                                    }
                                                }
                                                else if (todoOp.changeType == ObjectChangeType.Renamed
                                                    && todoOp.sourceIndex == activeOp.sourceIndex
                                                    // Need to check this because we can have a change where we have
                                                    // /src/old/test/file.txt -> /target/old/test/file.txt and also    
                                                    // /src/new/test/file.txt -> /target/new/test/file.txt
                                                    && String.Equals(todoOp.objectInfo.name, activeOp.objectInfo.name, StringComparison.InvariantCultureIgnoreCase)
                                                    && String.Equals(todoOp.oldObjectInfo.name, activeOp.oldObjectInfo.name, StringComparison.InvariantCultureIgnoreCase)
                                                    && activeOp.waitHandle != null)
                                                {
                                                    activeOp.waitHandle.Set();
                                                }
                                            }

                                            ready = false;

                                            break;
                                        }
                                    }

                                    activeNode = activeNode.Next;
                                }

                                if (ready)
                                {
                                    todoList.Remove(todoNode);

                                    lock (activeEvents)
                                    {
                                        // The slot held for this pass means the stack has a handle
                                        // to pop.
                                        todoOp.waitHandle = activeEvents.Pop();
                                    }

                                    activeNode = activeList.AddLast(todoOp);
                                    WorkItemCallback del = new WorkItemCallback(processingThread);
                                    // The worker runs on the thread pool, and completeOperation
                                    // receives the activeList node through the holder.
                                    del.BeginInvoke(todoOp, new AsyncCallback(completeOperation), new QueueNodeHolder(activeNode));
                                    break;
                                }

                                todoNode = todoNode.Next;
                            }

                            if (!ready)
                            {
                                // No item started, so the slot taken for this pass is given back.
                                activeCount.Release();
                            }

                            if (todoNode == null)
                            {
                                // A pass reached the end of the list without starting anything, so
                                // the loop sleeps until a new item or a completion sets
                                // activeEvent. After a start the event stays set, and the next
                                // pass looks for another item.
                                activeEvent.Reset();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Utils.DbgOut("Exception in Processing thread. Exiting...", e, true);
                // Any exception ends the dispatcher; rethrown, it goes unhandled on this thread.
                throw;
            }
        }

        /// <summary>
        /// Entries for a side whose last touch is older than SyncTime were not found by the latest
        /// rescan. They are queued as removals, and the DELETE of each drops its tracker entries.
        /// syncId -1 is passed by repopulateTracker. This does nothing while getBadItems is set for
        /// the side.
        /// </summary>
        private void releaseItems(int syncId, int index, DateTime SyncTime)
        {
            Utils.DbgOut("In clean_sync for index: " + index.ToString() + "   sync start time: " + SyncTime.ToString(), null, false);
            ObjectStorageTracker.ObjectTrackingInfo[] lostObjects = tracker.GetEntriesOlderThan(syncId, index, SyncTime);

            lock (todoList)
            {
                // Checked after the query; a side flagged since its rescan began queues nothing.
                if (getBadItems[index])
                {
                    return;
                }
            }

            foreach (ObjectStorageTracker.ObjectTrackingInfo objectInfo in lostObjects)
            {
                Utils.DbgOut("clean_sync detected missing object: " + index.ToString() + "  " + objectInfo.objectInfo.name, null, false);
                // Each missing entry goes through ObjectChanged as a Deleted event with its
                // recorded info, so it is mapped to the other side and queued like a live delete.
                // Names no longer under any prefix are dropped there.
                ObjectChanged(syncLocations[index].storage, objectInfo.objectInfo, ObjectChangeType.Deleted);
            }
        }

        /*
         * This finds objects that are in the destination at a sync time older than SyncTime then puts the objects into the queue.
         */
        private void repopulateTracker(int index, DateTime dateTime)
        {
            releaseItems(-1, index, dateTime);
        }

        private int repopulateSync(int index, string prefix)
        {
            int numItems = 0;

            Utils.DbgOut("repopulateSync for Sync Pair:  " + prefix + " before any ops.", null, false);

            Utils.DbgOut("repopulateSync before listObjects.  prefix: " + prefix, null, false);

            // Each listed object is queued as a Created rescan item, and ObjectChanged counts it
            // in populationCount.
            SynchObjectInfo[] objects = syncLocations[index].storage.ListObjects(prefix, null, false, -1);

            foreach (SynchObjectInfo objectInfo in objects)
            {
                numItems++;
                ObjectChanged(syncLocations[index].storage, objectInfo, ObjectChangeType.Created, true);
            }

            return numItems;
        }

        private void repopulateSync(int index)
        {
            Utils.DbgOut("Starting repopulateSync for " + index, null, false);
            int numItems = 0;

            if (populationEvents[index].WaitOne(0, false))
            {
                // WaitOne took the pending sweep, so it is set again for the sweep to still run.
                populationEvents[index].Set();
                Utils.DbgOut("long running operation running must exit quickly.", null, false);
                return;
            }

            // An earlier rescan still has items queued or running, so no new rescan starts now.
            if (populationCount[index] > 0)
            {
                Utils.DbgOut("long running operation running must exit quickly.", null, false);
                return;
            }

            populationCount[index] = 0;

            // Starting a rescan lifts the block on the stale-entry pass and sets the cutoff; every
            // item it queues is touched after this time.
            getBadItems[index] = false;

            repopulate_time[index] = DateTime.UtcNow;

            Utils.DbgOut("In repopulateSync source_id: " + index.ToString() + "  repopulate time: " + repopulate_time[index].ToString(), null, false);

            string[] keys;

            // The keys are copied under the lock, so prefixes can be added or removed while the
            // listing runs.
            lock (this)
            {
                keys = new string[syncLocations[index].prefixMap.Keys.Count];
                syncLocations[index].prefixMap.Keys.CopyTo(keys, 0);
            }

            foreach (string key in keys)
            {
                numItems += repopulateSync(index, key);
            }

            // With nothing queued, no completion will bring populationCount to zero, so the
            // stale-entry pass is triggered here directly. Every entry of the side touched before
            // the cutoff is then queued for deletion.
            if (numItems == 0)
            {
                Utils.DbgOut("Sync target " + index.ToString() + " is empty.  Forcing getallobjects scan. ", null, false);
                populationEvents[index].Set();
            }

            Utils.DbgOut("Exiting repopulateSync for " + index, null, false);
        }

        #region event_handlers

        /// <summary>
        /// Handlers are called on the pool threads that run and complete items, possibly several at
        /// once. Each delete, rename or copy reports START and then END_SUCCESS or END_ERROR;
        /// failures reported by completeOperation carry stage UNKNOWN.
        /// </summary>
        public event UpdateProgressHandler UpdateProgress
        {
            add
            {
                if (updateProgress == null)
                {
                    updateProgress += value;
                }
                else
                {
                    lock (updateProgress)
                    {
                        updateProgress += value;
                    }
                }          
            }
            remove
            {
                lock (updateProgress)
                {
                    updateProgress -= value;
                }
            }
        }

        /// <summary>
        /// name is an object name or a target path, depending on the action and direction.
        /// </summary>
        public delegate void UpdateProgressHandler(string name, CURRENT_ACTION_TYPE type, CURRENT_ACTION_STAGE stage);

        private void reportProgress(string name, CURRENT_ACTION_TYPE type, CURRENT_ACTION_STAGE stage)
        {
            
        }
        #endregion

    }
}
