/*
 * Loads, creates and saves per-device gamepad mappings that say which raw DirectInput button,
 * point-of-view hat or axis stands for each named control. LoadSettings cleans the device name
 * first. It then prefers an embedded XML resource; failing that, it reads an XML file from a
 * GamepadConfigs folder beside the assembly, writing a default mapping there first if none exists.
 * XmlSerializer reads and writes the nested element classes and the four public lists, so their
 * public fields and parameterless constructors are the file format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Text.RegularExpressions;

namespace XnInput.Gamepad
{
	public class Configuartion
	{
		private static string ConfigsFolder = "GamepadConfigs";

		/// <summary>
		/// The first sixteen members are cast by value to GamepadEventArgs.Button, so their order
		/// must match that enum. The four axis halves and Unknown lie past RightStick and have no
		/// Button counterpart.
		/// </summary>
		public enum ControlName
		{
			A, B, X, Y,
			LeftButton, RightButton, Start, Back,
			LeftStickButton, RightStickButton, DPad, BigButton, LeftTrigger, RightTrigger, LeftStick, RightStick,
			LeftStickHorizontal, LeftStickVertical, RightStickHorizontal, RightStickVertical,
			Unknown
		}

		public enum Direction
		{
			Positive, Negative
		}

		/// <summary>
		/// Base for every mapping entry; Name is the control identity reported in gamepad events.
		/// </summary>
		public class ControlElement
		{
			public ControlName Name;

			/// <summary>
			/// XmlSerializer needs the parameterless constructors on these classes to rebuild them
			/// from a file.
			/// </summary>
			public ControlElement()
			{

			}
		}

		public class ControlButton : ControlElement
		{
			public int Number;
			
			public ControlButton()
			{

			}

			public ControlButton(ControlName name, int number)
			{
				Name = name;
				Number = number;
			}
		}

		/// <summary>
		/// Number indexes the point-of-view array of the joystick state, not the button array.
		/// </summary>
		public class ControlCross : ControlElement
		{
			public int Number;
			
			public ControlCross()
			{

			}

			public ControlCross(ControlName name, int number)
			{
				Name = name;
				Number = number;
			}
		}

		/// <summary>
		/// AxisNumber is 1 to 6, matching the X, Y, Z, RotationX, RotationY and RotationZ cases in
		/// DirectInputGamepad.GetAxisValue. AxisDirection picks which half of the axis counts for a
		/// trigger, or whether the sign is flipped for a stick.
		/// </summary>
		public class ControlAnalogue : ControlElement
		{
			public int AxisNumber;
			public Direction AxisDirection;
			
			public ControlAnalogue()
			{

			}

			public ControlAnalogue(ControlName name, int number, Direction direction)
			{
				Name = name;
				AxisNumber = number;
				AxisDirection = direction;
			}
		}

		/// <summary>
		/// Pairs the horizontal (Right) and vertical (Up) axes that form one stick.
		/// </summary>
		public class ControlAnalogueStick : ControlElement
		{
			public ControlAnalogue Right;
			public ControlAnalogue Up;
			
			public ControlAnalogueStick()
			{

			}

			public ControlAnalogueStick(ControlName name, ControlAnalogue right, ControlAnalogue up)
			{
				Name = name;
				Right = right;
				Up = up;
			}
		}

		public string DeviceName;
		public List<ControlButton> Buttons = new List<ControlButton>();
		public List<ControlCross> PoVs = new List<ControlCross>();
		public List<ControlAnalogue> Triggers = new List<ControlAnalogue>();
		public List<ControlAnalogueStick> Sticks = new List<ControlAnalogueStick>();

		public Configuartion()
		{
		}

		public static Configuartion LoadSettings(string name)
		{
			Configuartion settings = null;
			// Example: a product name of "Pad Pro (2)" becomes "padpro2", which is used as both
			// the resource name and the file name.
			name = RemoveSpecialCharacters(name);
			name = name.ToLower();
			// An embedded resource takes priority over any file on disk and is never written back.
			Stream resourceStream = Assembly.GetAssembly(typeof(Configuartion)).GetManifestResourceStream("XnInput.Configurations." + name + ".xml");
			if (resourceStream != null) {
				return Configuartion.DeserializeFromResourceStream(resourceStream);
			}
			string workingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			workingDirectory = Path.Combine(workingDirectory, ConfigsFolder);
			string configPath = Path.Combine(workingDirectory, name + ".xml");
			if (!Directory.Exists(workingDirectory)) {
				Directory.CreateDirectory(workingDirectory);
			}
			if (!File.Exists(configPath)) {
				// Create default config
				settings = new Configuartion();
				settings.RestoreDefaultSettings();
				// DeviceName gets the cleaned name so that SaveSettings writes exactly the
				// configPath read below.
				settings.DeviceName = name;
				settings.SaveSettings();
			}
			// The file is read back even when it was just written, so both paths return a
			// deserialized instance.
			return Configuartion.DeserializeFromXML(configPath);
		}

		private static string RemoveSpecialCharacters(string str)
		{
			return Regex.Replace(str, "[^a-zA-Z0-9]+", "", RegexOptions.Compiled);
		}

		public void SaveSettings()
		{
			string workingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			workingDirectory = Path.Combine(workingDirectory, ConfigsFolder);
			workingDirectory = Path.Combine(workingDirectory, DeviceName + ".xml");
			Configuartion.SerializeToXML(this, workingDirectory);
		}

		/// <summary>
		/// Appends to the lists without clearing them, so calling it on a populated instance leaves
		/// duplicate entries. Both triggers share axis 3 (Z): one uses its positive half and the
		/// other its negative half.
		/// </summary>
		public void RestoreDefaultSettings()
		{
			this.Buttons.Add(new ControlButton(ControlName.A, 0));
			this.Buttons.Add(new ControlButton(ControlName.B, 1));
			this.Buttons.Add(new ControlButton(ControlName.X, 2));
			this.Buttons.Add(new ControlButton(ControlName.Y, 3));
			this.Buttons.Add(new ControlButton(ControlName.LeftButton, 4));
			this.Buttons.Add(new ControlButton(ControlName.RightButton, 5));
			this.Buttons.Add(new ControlButton(ControlName.Start, 6));
			this.Buttons.Add(new ControlButton(ControlName.Back, 7));
			this.Buttons.Add(new ControlButton(ControlName.LeftStickButton, 8));
			this.Buttons.Add(new ControlButton(ControlName.RightStickButton, 9));

			this.PoVs.Add(new ControlCross(ControlName.DPad, 0));

			this.Triggers.Add(new ControlAnalogue(ControlName.LeftTrigger, 3, Direction.Positive));
			this.Triggers.Add(new ControlAnalogue(ControlName.RightTrigger, 3, Direction.Negative));

			this.Sticks.Add(new ControlAnalogueStick(ControlName.LeftStick, new ControlAnalogue(ControlName.LeftStickHorizontal, 1, Direction.Positive), new ControlAnalogue(ControlName.LeftStickVertical, 2, Direction.Negative)));
			this.Sticks.Add(new ControlAnalogueStick(ControlName.RightStick, new ControlAnalogue(ControlName.RightStickHorizontal, 4, Direction.Positive), new ControlAnalogue(ControlName.RightStickVertical, 5, Direction.Negative)));
		}

		public static void SerializeToXML(Configuartion settings, string filePath)
		{
			XmlSerializer Serializer = new XmlSerializer(typeof(Configuartion));
			// StreamWriter overwrites any existing file at this path.
			TextWriter Writer = new StreamWriter(filePath);
			Serializer.Serialize(Writer, settings);
			Writer.Close();
		}

		public static Configuartion DeserializeFromXML(string filePath)
		{
			if (!File.Exists(filePath)) {
				throw new Exception("File not found");
			}

			Configuartion deserializedSettings;
			XmlSerializer Serializer = new XmlSerializer(typeof(Configuartion));
			// The XmlReader prohibits DTD processing and has no resolver, so documents with a DTD
			// are rejected and no external references are fetched.
			using (TextReader Reader = new StreamReader(filePath))
			using (XmlReader xmlReader = XmlReader.Create(Reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
				deserializedSettings = (Configuartion)Serializer.Deserialize(xmlReader);

			return deserializedSettings;
		}

		public static Configuartion DeserializeFromResourceStream(Stream stream)
		{
			Configuartion deserializedSettings;
			XmlSerializer Serializer = new XmlSerializer(typeof(Configuartion));
			TextReader Reader = new StreamReader(stream);
			XmlReader xmlReader = XmlReader.Create(Reader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
			deserializedSettings = (Configuartion)Serializer.Deserialize(xmlReader);
			xmlReader.Close();
			Reader.Close();

			return deserializedSettings;
		}
	}
}
