using System;
using System.Collections.Generic;
using SafeBox;

/// <summary>
/// The start of the background server: one FileSynchronizer, offered to COM clients under each
/// class id until the message loop receives WM_QUIT.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        Utils.LoadTracingStatus();

        // The class ids come from ResourceStrings, which must be usable before anything else
        // touches ComNativeMethods.
        Guid[] classIds = new Guid[] { ComNativeMethods.FactoryClassId, ComNativeMethods.AlternateClassId };
        ComNativeMethods.MainThreadId = ComNativeMethods.GetCurrentThreadId();
        ComNativeMethods.CoInitializeEx(IntPtr.Zero, ComNativeMethods.ThreadFlags);

        FileSynchronizer synchronizer = new FileSynchronizer();
        List<FileSynchronizerFactory> factories = new List<FileSynchronizerFactory>();
        foreach (Guid classId in classIds)
        {
            FileSynchronizerFactory factory = new FileSynchronizerFactory();
            factory.Synchronizer = synchronizer;
            factory.SetClassId(classId);
            // REGCLS_MULTIPLEUSE | REGCLS_SUSPENDED: every client gets the one object, once
            // ResumeClassObjects has run.
            factory.SetRegistrationFlags(5);
            factory.Register();
            factories.Add(factory);
        }
        ClassFactoryBase.ResumeClassObjects();

        MSG msg;
        while (ComNativeMethods.GetMessage(out msg, IntPtr.Zero, 0, 0))
        {
            ComNativeMethods.TranslateMessage(ref msg);
            ComNativeMethods.DispatchMessage(ref msg);
        }

        foreach (FileSynchronizerFactory factory in factories)
        {
            factory.Revoke();
        }
        ComNativeMethods.CoUninitialize();
    }
}
