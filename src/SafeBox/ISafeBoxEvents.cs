/*
 * Declares the callbacks a host implements to receive notifications: folder changes, progress,
 * logging, quota updates, and completion results carrying a SAFEBOX_ERROR. The interface is
 * IUnknown-based, so COM clients bind to methods by vtable slot in declaration order rather than
 * by name.
 */
using System;
using System.Runtime.InteropServices;

namespace SafeBox {
    [ComVisible(true)]
    [Guid("C9ECC1B6-5CEB-3E3F-ADA2-D5AA35B164AC")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISafeBoxEvents {
        void TestEvent();

        void OnFolderAdded(string localName, string remoteName);
        void OnFolderRemoved(string localName);
        void OnWorkPercentChanged(int percent);
        void OnCurrentActionChanged(string name, CURRENT_ACTION_TYPE type, CURRENT_ACTION_STAGE stage);
        void OnWorkingNowChanged(bool working, string[] failedSynchronizations);
        void OnLog(string line);
        void OnUpdateQuotas(long used, long total);
        void OnRestoredPreviousVersionComplete(string fullPath, SAFEBOX_ERROR result);
        void OnCopiedPreviousVersionToComplete(string restoredFromPath, string restoredToPath, DateTime restoredFrom, DateTime restoredTo, SAFEBOX_ERROR result);
        void OnBroughtDeletedFilesComplete(string path, SAFEBOX_ERROR result);
        void OnAddFolderComplete(string local, string remote, SAFEBOX_ERROR result);
        void OnRootFolderRenamed(string path, string oldPath);
        void OnNotEnoughSpace(string guiltyFile);
        /// <summary>
        /// Only this callback uses ref parameters, so it is the one place where the implementer
        /// passes values back to the caller: an answer flag and a suggestion string.
        /// </summary>
        void OnAskUserAboutRemoteFolder(string local, string remote, ref bool anwser, ref string suggestion);
        void OnFolderEdited(string localPathBeforeEdit, string localPathAfterEdit, string remotePathAfterEdit);
    }
}
