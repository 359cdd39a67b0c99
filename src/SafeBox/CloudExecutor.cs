/*
 * Thin wrapper over the shell's SHChangeNotify, which reports created, deleted, renamed or updated
 * items so shell views can refresh. The enums carry the shell's event ids and flag values, and the
 * wrapper lets callers pass the first item as a managed string.
 */
using System;
using System.Runtime.InteropServices;

namespace SafeBox
{
    public class CloudExecutor
    {
        [DllImport("shell32.dll", SetLastError = true)]
        public static extern void SHChangeNotify(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, IntPtr dwItem1, IntPtr dwItem2);

        public static void SHChangeNotifyWrapper(HChangeNotifyEventID wEventId, HChangeNotifyFlags uFlags, string dwItem1AsString, IntPtr dwItem2)
        {
            // StringToHGlobalUni yields a UTF-16 buffer, which matches SHCNF_PATHW (5) rather than
            // SHCNF_PATHA, so callers pass a wide-path flag with this wrapper.
            IntPtr item = Marshal.StringToHGlobalUni(dwItem1AsString);
            SHChangeNotify(wEventId, uFlags, item, dwItem2);
            // The buffer is freed as soon as SHChangeNotify returns, while dwItem2 is passed
            // through untouched and stays owned by the caller.
            Marshal.FreeHGlobal(item);
        }

        public enum HChangeNotifyEventID : int
        {
            /// <summary>
            /// This value is int.MaxValue, every bit except the sign bit.
            /// </summary>
            SHCNE_ALLEVENTS = 2147483647,
            SHCNE_ASSOCCHANGED = 134217728,
            SHCNE_ATTRIBUTES = 2048,
            SHCNE_CREATE = 2,
            SHCNE_DELETE = 4,
            SHCNE_DRIVEADD = 256,
            SHCNE_DRIVEADDGUI = 65536,
            SHCNE_DRIVEREMOVED = 128,
            SHCNE_EXTENDED_EVENT = 67108864,
            SHCNE_FREESPACE = 262144,
            SHCNE_MEDIAINSERTED = 32,
            SHCNE_MEDIAREMOVED = 64,
            SHCNE_MKDIR = 8,
            SHCNE_NETSHARE = 512,
            SHCNE_NETUNSHARE = 1024,
            SHCNE_RENAMEFOLDER = 131072,
            SHCNE_RENAMEITEM = 1,
            SHCNE_RMDIR = 16,
            SHCNE_SERVERDISCONNECT = 16384,
            SHCNE_UPDATEDIR = 4096,
            SHCNE_UPDATEIMAGE = 32768,
            SHCNE_UPDATEITEM = 8192,
        }

        public enum HChangeNotifyFlags : int
        {
            /// <summary>
            /// The low values pick how the items are read; SHCNF_FLUSH and SHCNF_FLUSHNOWAIT are
            /// added on top of one, so SHCNF_PATHW | SHCNF_FLUSH is 4101.
            /// </summary>
            SHCNF_DWORD = 3,
            SHCNF_IDLIST = 0,
            SHCNF_PATHA = 1,
            SHCNF_PATHW = 5,
            SHCNF_PRINTERA = 2,
            SHCNF_PRINTERW = 6,
            SHCNF_FLUSH = 4096,
            SHCNF_FLUSHNOWAIT = 8192,
        }
    }
}
