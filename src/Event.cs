/*
 * Declares callback signatures for saving journal data as a name-value collection, signalling
 * freed space, and refreshing remote folder and shared file lists.
 */
using System.Collections.Generic;

public delegate void SaveJournalHandler(System.Collections.Specialized.NameValueCollection coll);
public delegate void MoreSpaceAvailableHandler();
public delegate void UpdateRemoteFoldersListHandler(object source, Dictionary<string,object> remoteFolders);
public delegate void UpdateSharingFilesListHandler(object source, Dictionary<string, PublicSharedFileObject> sharingFiles);
