/*
 * Hands out the GUI and shell interfaces, product name and install directory through ref
 * parameters; with no InterfaceType attribute, COM exposes it as dual.
 */
using System;
using System.Runtime.InteropServices;

namespace SafeBox {
    [ComVisible(true)]
    [Guid("e88d15a5-0510-4115-9aee-a8421c96dfff")]
    public interface ISafeBoxManager {

        void GetSafeBoxGUIInterface(ref ISafeBox iSafeBoxGUI);
        void GetSafeBoxShellInterface(ref ISafeBoxShell iSafeBoxShell);

        void GetProductName(ref string productName);
        void GetInstallDir(ref string installDir);
    }
}
