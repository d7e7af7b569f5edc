using System.Runtime.InteropServices;

static class NativeHelper
{
	//Keeps an object alive while native code refers to it
	public static object Pin(object obj)
	{
		// This is a Normal handle: it keeps obj alive but does not fix its address. Pass the
		// returned boxed handle to Unpin exactly once.
		return GCHandle.Alloc(obj);
	}

	public static void Unpin(object handle)
	{
		((GCHandle)handle).Free();
	}
}
