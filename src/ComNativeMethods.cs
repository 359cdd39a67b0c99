/*
 * Process-wide state for the COM server: object and lock counters changed through Interlocked, the
 * class ids read from ResourceStrings, and Win32 imports for COM setup and a thread message loop.
 * Factories raise and lower the lock count through LockServer, and QuitIfUnused posts WM_QUIT to
 * MainThreadId once both counts are at or below zero, so MainThreadId has to hold the loop thread
 * before any unlock.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using System.Windows.Forms;
using SafeBox;

internal sealed class ComNativeMethods
{
    public static uint ThreadFlags;
    public static int ComRefCount;
    public static int ComLockCount;
    /// <summary>
    /// The thread that runs the message loop; Main sets it.
    /// </summary>
    public static uint MainThreadId;

    // The object count follows objects created and finalized, the lock count LockServer(true/false).
    public static void IncrementObjectCount()
    {
        Interlocked.Increment(ref ComRefCount);
    }
    public static void DecrementObjectCount()
    {
        Interlocked.Decrement(ref ComRefCount);
    }
    public static void IncrementLockCount()
    {
        Interlocked.Increment(ref ComLockCount);
    }
    public static void DecrementLockCount()
    {
        Interlocked.Decrement(ref ComLockCount);
    }
    /// <summary>
    /// Ends the message loop (WM_QUIT) once no object and no lock is left.
    /// </summary>
    public static void QuitIfUnused()
    {
        // Zero and negative both count as unused, so a count driven below zero still lets the
        // server quit.
        if (ComRefCount <= 0 && ComLockCount <= 0)
        {
            PostThreadMessage(MainThreadId, 0x0012, UIntPtr.Zero, IntPtr.Zero);
        }
    }
    [DllImport("ole32.dll")]
    public static extern int CoInitializeEx(IntPtr pvReserved, uint dwCoInit);
    [DllImport("ole32.dll")]
    public static extern void CoUninitialize();
    /// <summary>
    /// Both ids are read when the class is first touched; a string that is not a valid GUID makes
    /// the Guid constructor throw and the type fail to initialize.
    /// </summary>
    public static Guid FactoryClassId = new Guid(ResourceStrings.GetString(1116402106));
    public static Guid AlternateClassId = new Guid(ResourceStrings.GetString(1116401999));
    [DllImport("user32.dll")]
    public static extern bool PostThreadMessage(uint id, uint msg, UIntPtr wParam, IntPtr lParam);
    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();
    /// <summary>
    /// GetMessage returns false when it retrieves WM_QUIT, the message QuitIfUnused posts.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern bool GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);
    [DllImport("user32.dll")]
    public static extern bool TranslateMessage([In] ref MSG lpMsg);
    [DllImport("user32.dll")]
    public static extern IntPtr DispatchMessage([In] ref MSG lpMsg);
}
