// Stand-in for Windows' device-change broadcast: while a DirectInput object lives, a pad file that
// appears in or leaves the SLIMDX_JOYSTICKS folder is sent as WM_DEVICECHANGE to every top-level
// window of this program, found on the X server that Mono's Windows Forms draws on.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SlimDX.DirectInput
{
	internal class DeviceChangeBroadcast : Control
	{
		private const int WM_DEVICECHANGE = 0x0219;
		private const int DBT_DEVNODES_CHANGED = 0x0007;

		[DllImport("libX11")]
		private static extern IntPtr XOpenDisplay(IntPtr displayName);
		[DllImport("libX11")]
		private static extern IntPtr XDefaultRootWindow(IntPtr display);
		[DllImport("libX11")]
		private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
		[DllImport("libX11")]
		private static extern int XFree(IntPtr data);
		[DllImport("libX11")]
		private static extern int XCloseDisplay(IntPtr display);

		internal static FileSystemWatcher Watch(string folder)
		{
			FileSystemWatcher watcher = new FileSystemWatcher(folder);
			watcher.Created += Broadcast;
			watcher.Deleted += Broadcast;
			watcher.Renamed += Broadcast;
			watcher.EnableRaisingEvents = true;
			return watcher;
		}

		private static void Broadcast(object sender, FileSystemEventArgs e)
		{
			IntPtr display = XOpenDisplay(IntPtr.Zero);
			if (display == IntPtr.Zero)
				return;
			SendToTopLevel(display, XDefaultRootWindow(display));
			XCloseDisplay(display);
		}

		/// <summary>
		/// Walks down through the window manager's frames to the program's top-level windows.
		/// </summary>
		private static void SendToTopLevel(IntPtr display, IntPtr window)
		{
			IntPtr root, parent, children;
			int count;
			if (XQueryTree(display, window, out root, out parent, out children, out count) == 0)
				return;
			for (int i = 0; i < count; i++)
			{
				IntPtr child = Marshal.ReadIntPtr(children, i * IntPtr.Size);
				Control control = Control.FromHandle(child);
				if (control == null)
					SendToTopLevel(display, child);
				else if (control.TopLevelControl == control)
					control.BeginInvoke(new MethodInvoker(() =>
					{
						Message m = Message.Create(control.Handle, WM_DEVICECHANGE, (IntPtr)DBT_DEVNODES_CHANGED, IntPtr.Zero);
						ReflectMessage(control.Handle, ref m);
					}));
			}
			if (children != IntPtr.Zero)
				XFree(children);
		}
	}
}
