/*
 * COM contract of the synchronization component. It defines numeric error codes, stages and types
 * for action events, and a dual interface whose methods each return a SAFEBOX_ERROR and pass any
 * results back through out or ref parameters. IClassFactory is the standard COM factory interface,
 * imported under its well-known IID.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Values cross the COM boundary as plain integers, so each explicit number is part of the
/// contract, and renumbering breaks compiled clients.
/// </summary>
[ComVisible(true)]
public enum SAFEBOX_ERROR
{
    SB_ERROR_SUCCESS = 0,
    SB_ERROR_UNKNOWN = 1,
    SB_ERROR_NOT_IMPLEMENTED = 2,
    SB_ERROR_NOT_LOGGED_IN = 3,
    SB_ERROR_ACCESS_DENIED = 4,
    SB_ERROR_LOCAL_FOLDER_IS_EXCLUDED = 5,
    SB_ERROR_LOCAL_FOLDER_ALREADY_SYNCHRONIZED = 6,
    SB_ERROR_LOCAL_FOLDER_IS_NOT_ROOTED = 7,
    SB_ERROR_LOCAL_FOLDER_NAME_INVALID = 8,
    SB_ERROR_REMOTE_FOLDER_NAME_INVALID = 9
}

[ComVisible(true)]
public enum CURRENT_ACTION_STAGE
{
    START = 0,
    END_SUCCESS,
    END_ERROR,
    UNKNOWN
}

/// <summary>
/// Values are implicit and start at DOWNLOAD = 0 in declaration order, so inserting a member shifts
/// every later value that clients see.
/// </summary>
[ComVisible(true)]
public enum CURRENT_ACTION_TYPE
{
    DOWNLOAD = 0,
    UPLOAD,
    DELETE,
    RENAME,
    UNKNOWN,
    REPORT_NOT_ENOUGH_SPACE,
    REPORT_BAD_CONNECTION,
    RESTORE_DELETED,
    RESTORE_PREV_VERSION
}

namespace SafeBox
{
    /// <summary>
    /// The GUID identifies this interface to COM, and each DispId is the number that IDispatch
    /// callers use. Changing either breaks clients built against the current values.
    /// </summary>
    [Guid("E1FE1223-45C2-4872-9B1E-634FB850E756")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface ISafeBox
    {
        [DispId(1)]
        SAFEBOX_ERROR TestFunction(string s);

        [DispId(2)]
        SAFEBOX_ERROR AddEventListener(ISafeBoxEvents listener);

        [DispId(3)]
        SAFEBOX_ERROR RemoveEventListener(ISafeBoxEvents listener);

        [DispId(4)]
        SAFEBOX_ERROR Login(string username, string password, out bool loggedIn);

        [DispId(7)]
        SAFEBOX_ERROR GetWorkPercent(out long percent);

        [DispId(9)]
        SAFEBOX_ERROR ListAllRemoteFolders(ref string[] remoteFolders, ref int nrFolders);

        [DispId(10)]
        SAFEBOX_ERROR AddFolderToSynchList(string fullPath, string remoteMatch);

        [DispId(12)]
        SAFEBOX_ERROR IsLoggedIn(out bool loggedIn);

        [DispId(13)]
        SAFEBOX_ERROR SynchNow();

        [DispId(14)]
        SAFEBOX_ERROR GetProperties(ref long storageQuota, ref long usedQuota);

        [DispId(15)]
        SAFEBOX_ERROR SetAutosync(bool autosync);

        [DispId(16)]
        SAFEBOX_ERROR GetAutosync(ref bool autosync);

        [DispId(17)]
        SAFEBOX_ERROR Shutdown();

        [DispId(18)]
        SAFEBOX_ERROR EditFolder(string localPathBeforeEdit, string localPathAfterEdit, string remotePathAfterEdit);

        [DispId(19)]
        SAFEBOX_ERROR Logout();

        [DispId(20)]
        SAFEBOX_ERROR OnNewMyAccountKeySet();
    }

    [ComImport]
    [Guid("00000001-0000-0000-C000-000000000046")]
    [ComVisible(false), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IClassFactory
    {
        void CreateInstance(IntPtr pUnkOuter, ref Guid riid, [Out] out IntPtr ppvObject);

        void LockServer(bool fLock);
    }
}
