// Stand-in for the Windows Script Host's WshShell COM object, which AutoStarter creates; there is
// no COM here. Its shortcut is a plain text file that names the target and the description.
using System.IO;

namespace IWshRuntimeLibrary
{
	public class WshShell
	{
		public object CreateShortcut(string pathLink)
		{
			return new WshShortcut(pathLink);
		}

		private class WshShortcut : IWshShortcut
		{
			private string _pathLink;

			public string Description { get; set; }
			public string TargetPath { get; set; }

			public WshShortcut(string pathLink)
			{
				_pathLink = pathLink;
			}

			public void Save()
			{
				File.WriteAllLines(_pathLink, new[] { "TargetPath=" + TargetPath, "Description=" + Description });
			}
		}
	}
}
