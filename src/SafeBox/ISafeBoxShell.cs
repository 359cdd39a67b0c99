using System;
using System.Runtime.InteropServices;

namespace SafeBox {
    [ComVisible(true)]
    [Guid("E1FE1223-45C2-4872-9B1E-634FB850E755")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ISafeBoxShell {

        /// <summary>
        /// Dual interface: script clients bind by these DispIds, so existing numbers must stay
        /// fixed.
        /// </summary>
        [DispId(1)]
        void DeleteFromSafeBox(String itemList);

        [DispId(2)]
        int GetShellObjectStatus(String fullPath);

        [DispId(5)]
        void GetIconPathPrefix(ref String iconPathPrefix);

        //[out] is possible to use only when the entire interface is COM-created,
        //which is, in this case, not so as this is used both through COM and .NET.
        [DispId(6)]
        void GetPreviousVersions(String fullPath, ref String[] previousVersions, ref String[] versionIds);

        /// <summary>
        /// versionId is one of the ids returned by GetPreviousVersions.
        /// </summary>
        [DispId(7)]
        void RestorePreviousVersion(String fullPath, String versionId);

        [DispId(8)]
        void CopyPreviousVersionTo(string fullPath, string newPath, string restoreFrom, string restoreTo, string versionId);

        [DispId(11)]
        bool IsLoggedIn();
    }
}
