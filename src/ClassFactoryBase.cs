/*
 * Base COM class factory that registers itself with COM through ole32 and passes every instance
 * request to an overridable CreateInstanceCore. A caller sets the class id, context and
 * registration flags, then calls Register, which stores the cookie that Revoke later needs.
 * ResumeClassObjects is static and not tied to one factory. LockServer feeds the shared lock count
 * in ComNativeMethods and may end the server's message loop.
 */
using System;
using SafeBox;
using System.Runtime.InteropServices;

class ClassFactoryBase : IClassFactory
{
    protected UInt32 ClassFlags;
    protected Guid ClassId;
    protected UInt32 RegistrationFlags;
    protected UInt32 RegistrationCookie;

    [DllImport("ole32.dll")]
    static extern int CoRegisterClassObject([In] ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnk, UInt32 dwClsContext, UInt32 flags, out UInt32 lpdwRegister);
    [DllImport("ole32.dll")]
    static extern int CoResumeClassObjects();
    [DllImport("ole32.dll")]
    static extern int CoRevokeClassObject(UInt32 dwRegister);

    /// <summary>
    /// The default of 4 is CLSCTX_LOCAL_SERVER, so the factory serves clients in other processes
    /// unless SetClassContext changes it.
    /// </summary>
    protected UInt32 ClassContext = 4;
    /// <summary>
    /// The base version hands back a null pointer; subclasses override it to return a real
    /// interface.
    /// </summary>
    public virtual void CreateInstanceCore(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
    {
        ppvObject = IntPtr.Zero;
    }

    public UInt32 GetClassContext()
    {
        return this.ClassContext;
    }
    public void SetClassContext(UInt32 classContext)
    {
        this.ClassContext = classContext;
    }
    public Guid GetClassId()
    {
        return ClassId;
    }
    public void SetClassId(Guid guid)
    {
        this.ClassId = guid;
    }
    public UInt32 GetRegistrationFlags()
    {
        return this.RegistrationFlags;
    }
    public void SetRegistrationFlags(UInt32 registrationFlags)
    {
        this.RegistrationFlags = registrationFlags;
    }
    public bool Register()
    {
        // Passes this object as the class object and writes the cookie into RegistrationCookie;
        // only an HRESULT of exactly zero (S_OK) counts as success.
        int res= CoRegisterClassObject(ref ClassId, this, GetClassContext(), GetRegistrationFlags(), out this.RegistrationCookie);
        if (res == 0)
        {
            return true;
        }
        return false;
    }
    public bool Revoke()
    {
        // Uses the cookie from the last Register; before any Register it is zero.
        int res= CoRevokeClassObject(this.RegistrationCookie);
        if (res == 0)
        {
            return true;
        }
        return false;
    }
    public static bool ResumeClassObjects()
    {
        int res = CoResumeClassObjects();
        if (res == 0)
        {
            return true;
        }
        return false;
    }
    public void CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
    {
        CreateInstanceCore(pUnkOuter, ref riid, out ppvObject);
    }
    /// <summary>
    /// Changes the lock count first, then checks, so releasing the last lock with no objects left
    /// posts WM_QUIT.
    /// </summary>
    public void LockServer(bool fLock)
    {
        if (fLock == true)
        {
            ComNativeMethods.IncrementLockCount();
        }
        else
        {
            ComNativeMethods.DecrementLockCount();
        }
        ComNativeMethods.QuitIfUnused();
    }

}
