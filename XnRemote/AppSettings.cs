using System;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace XnRemote
{
	/// <summary>
	/// The program's settings, kept in XnRemote.xml beside the executable; it is serialized with
	/// XmlSerializer, so fields stay public and the class keeps a parameterless constructor.
	/// </summary>
	public class AppSettings
	{
		private static string SettingsFile = "XnRemote.xml";

		private static AppSettings _instance;

		public bool ActivateOnStart = true;
		public float MouseSpeedLeft = 10.0f;
		public float MouseSpeedRight = 3.0f;
		// One wheel notch.
		public int ScrollSpeed = 120;

		public static AppSettings GetInstance()
		{
			return _instance;
		}

		/// <summary>
		/// Reads the settings file, writing one with the defaults when none exists.
		/// </summary>
		public static void LoadSettings()
		{
			string settingsPath = SettingsPath();
			if (!File.Exists(settingsPath))
			{
				_instance = new AppSettings();
				_instance.SaveSettings();
				return;
			}

			XmlSerializer serializer = new XmlSerializer(typeof(AppSettings));
			using (XmlReader reader = XmlReader.Create(settingsPath, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
			{
				_instance = (AppSettings)serializer.Deserialize(reader);
			}
		}

		public void SaveSettings()
		{
			XmlSerializer serializer = new XmlSerializer(typeof(AppSettings));
			using (TextWriter writer = new StreamWriter(SettingsPath()))
			{
				serializer.Serialize(writer, this);
			}
		}

		private static string SettingsPath()
		{
			return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), SettingsFile);
		}
	}
}
