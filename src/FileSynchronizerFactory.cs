/*
 * Class factory that answers four accepted interface ids with an ISafeBox pointer to the one
 * FileSynchronizer held in Synchronizer and rejects any other id with a COMException. Each request
 * is logged, and each failure is logged again before it is rethrown.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using SafeBox;

sealed class FileSynchronizerFactory : ClassFactoryBase
{
    public override void CreateInstanceCore(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
    {
        Utils.DbgOut(ResourceStrings.GetString(1116389556));
        try
        {
            if (riid == new Guid(ResourceStrings.GetString(1116389462)) ||
            riid == ComNativeMethods.AlternateClassId)
            {
                // All accepted branches return the same object; no new instance is made per
                // request.
                ppvObject = Marshal.GetComInterfaceForObject(Synchronizer, typeof(ISafeBox));
            }
            else if (riid == ComNativeMethods.FactoryClassId)
            {
                ppvObject = Marshal.GetComInterfaceForObject(Synchronizer, typeof(ISafeBox));
            }
            else if (riid == new Guid(ResourceStrings.GetString(1116389481)))
            {
                ppvObject = Marshal.GetComInterfaceForObject(Synchronizer, typeof(ISafeBox));
            }
            else
            {
                throw new COMException(ResourceStrings.GetString(1116389438), unchecked((int)0x80004002));
            }
        }
        catch (Exception e)
        {
            // Every failure ends here. The exception is logged and passed on, so the caller gets
            // its HRESULT, such as E_NOINTERFACE, with a null pointer.
            ppvObject =IntPtr.Zero;
            Utils.DbgOut(ResourceStrings.GetString(1116389417), e);
            throw;
        }
    }
    /// <summary>
    /// Has to be assigned before clients ask; while it is null, GetComInterfaceForObject throws and
    /// the catch block passes that exception on.
    /// </summary>
    public FileSynchronizer Synchronizer;

}
