using System;
using System.Threading;
using System.Windows.Forms;

namespace XnRemote
{
	public static class Program
	{
		/// <summary>
		/// Runs the message loop for MainForm, which lives in the tray until Exit is chosen from its
		/// menu. The form is not handed to Application.Run, which under Mono would show it; it is
		/// disposed, and its tray icon with it, once Exit ends the loop.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			using (MainForm mainForm = new MainForm())
			{
				Application.Run();
			}
		}

		/// <summary>
		/// Creates a window on its own STA thread and runs a message loop for it there, so that it
		/// stays responsive beside the tray's loop; the thread does not keep the program alive.
		/// </summary>
		internal static void RunOnOwnThread(Func<Form> createForm)
		{
			Thread thread = new Thread(() => Application.Run(createForm()));
			thread.SetApartmentState(ApartmentState.STA);
			thread.IsBackground = true;
			thread.Start();
		}
	}
}
