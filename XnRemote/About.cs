/*
 * Builds a fixed About dialog in code, with its text taken from this class's assembly name and
 * version, and opens it through Program.RunOnOwnThread.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace XnRemote
{
	/// <summary>
	/// Shows the program's name and version.
	/// </summary>
	public class About : System.Windows.Forms.Form
	{
		public About()
		{
			Text = "About XnRemote";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(320, 110);

			AssemblyName program = GetType().Assembly.GetName();
			Label label = new Label();
			label.Text = program.Name + " " + program.Version.ToString(3) + "\r\nTurns a game controller into a mouse and keyboard.";
			label.SetBounds(12, 12, 296, 50);
			Button ok = new Button();
			ok.Text = "OK";
			ok.SetBounds(233, 72, 75, 26);
			ok.Click += (sender, e) => Close();
			Controls.Add(label);
			Controls.Add(ok);
			AcceptButton = ok;
		}

		public static void CreateAndShowThreaded()
		{
			Program.RunOnOwnThread(() => new About());
		}
	}
}
