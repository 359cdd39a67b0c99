using System;
using System.Runtime.InteropServices;

namespace SafeBox
{
	/// <summary>
	/// Provides a means to debug memory leaks in the Managed/C++ wrapper.
	/// </summary>
	[ComVisible(false)]
	public class ReferenceCountedObjectBase
	{
		/// <summary>
		/// The constructor and the finalizer each call into ComNativeMethods; the finalizer runs on
		/// the garbage collector's thread at a time it chooses.
		/// </summary>
		public	ReferenceCountedObjectBase()
		{
			Console.WriteLine("Created a reference counted object.");
			ComNativeMethods.IncrementObjectCount();
		}

		~ReferenceCountedObjectBase()
		{
			Console.WriteLine("ITS GONE.....");
			ComNativeMethods.DecrementObjectCount();
			ComNativeMethods.QuitIfUnused();
		}
	}
}
