/*
 * Binds two entry points of the native library libapm-xcapture.so; each takes a path and returns
 * an int.
 */
using System.Runtime.InteropServices;

#pragma warning disable 109

namespace SmartDS.Droid
{
	public static class XCapturePlugin
	{
		[DllImport ("libapm-xcapture.so", EntryPoint="snapshot")]
		public static extern int snapshot (string path);

		[DllImport ("libapm-xcapture.so", EntryPoint="check_snapshot")]
		public static extern int check_snapshot (string path);
	}
}

#pragma warning restore 109
