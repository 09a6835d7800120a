// Stand-in for SlimDX.DirectInput, with only the members that XnInput calls. The attached game
// controllers are the files in the folder named by the environment variable SLIMDX_JOYSTICKS, one
// file a controller, read again on every Poll and GetCurrentState; README.md gives their lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SlimDX.DirectInput
{
	public enum DeviceClass
	{
		GameController
	}

	public enum DeviceEnumerationFlags
	{
		AttachedOnly
	}

	public enum DeviceType
	{
	}

	[Flags]
	public enum ObjectDeviceType
	{
		Axis = 3
	}

	public class DeviceInstance
	{
		public Guid InstanceGuid { get; internal set; }
		public string ProductName { get; internal set; }
		public string InstanceName { get; internal set; }
		internal string PadFile;
	}

	public class DeviceObjectInstance
	{
		public ObjectDeviceType ObjectType { get; internal set; }
	}

	public class Capabilities
	{
		public int ButtonCount { get; internal set; }
		public int PovCount { get; internal set; }
	}

	/// <summary>
	/// All six axes share one object id, so a range set through any of them applies to every axis.
	/// </summary>
	public class ObjectProperties
	{
		private Joystick _joystick;

		internal ObjectProperties(Joystick joystick)
		{
			_joystick = joystick;
		}

		public void SetRange(int lowerBound, int upperBound)
		{
			_joystick.LowerBound = lowerBound;
			_joystick.UpperBound = upperBound;
		}
	}

	public class DirectInput : IDisposable
	{
		private FileSystemWatcher _deviceChanges;

		public DirectInput()
		{
			string folder = PadFolder();
			if (folder != null)
				_deviceChanges = DeviceChangeBroadcast.Watch(folder);
		}

		/// <summary>
		/// The SLIMDX_JOYSTICKS folder, or null when it is unset or missing.
		/// </summary>
		private static string PadFolder()
		{
			string folder = Environment.GetEnvironmentVariable("SLIMDX_JOYSTICKS");
			return string.IsNullOrEmpty(folder) || !Directory.Exists(folder) ? null : folder;
		}

		/// <summary>
		/// Every file in the SLIMDX_JOYSTICKS folder, in name order; its instance GUID is the MD5
		/// hash of the file name, so it stays the same from call to call.
		/// </summary>
		public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags enumerationFlags)
		{
			List<DeviceInstance> devices = new List<DeviceInstance>();
			string folder = PadFolder();
			if (folder == null)
				return devices;

			foreach (string padFile in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
			{
				Dictionary<string, string> lines = Joystick.ReadPadFile(padFile);
				if (lines == null)
					continue;
				string name;
				if (!lines.TryGetValue("name", out name))
					name = Path.GetFileNameWithoutExtension(padFile);
				devices.Add(new DeviceInstance { InstanceGuid = Hash(Path.GetFileName(padFile)), ProductName = name, InstanceName = name, PadFile = padFile });
			}
			return devices;
		}

		private static Guid Hash(string text)
		{
			using (MD5 md5 = MD5.Create())
				return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
		}

		public void Dispose()
		{
			if (_deviceChanges != null)
				_deviceChanges.Dispose();
		}
	}

	public class Joystick : IDisposable
	{
		// DirectInput's axis range until SetRange changes it.
		internal int LowerBound = 0;
		internal int UpperBound = 65535;

		private DeviceInstance _information;
		private bool _disposed;

		/// <summary>
		/// Throws once the joystick is disposed, as the device behind it is released.
		/// </summary>
		public DeviceInstance Information
		{
			get
			{
				if (_disposed)
					throw new ObjectDisposedException("Joystick");
				return _information;
			}
		}

		public Capabilities Capabilities { get; private set; }

		/// <summary>
		/// Opens the attached game controller whose instance GUID is the one given.
		/// </summary>
		public Joystick(DirectInput directInput, Guid instance)
		{
			_information = directInput.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly).FirstOrDefault(d => d.InstanceGuid == instance);
			Dictionary<string, string> lines = _information == null ? null : ReadPadFile(_information.PadFile);
			if (lines == null)
				throw new InvalidOperationException("No attached game controller has the GUID " + instance + ".");

			Capabilities = new Capabilities { ButtonCount = Numbers(lines, "buttons").FirstOrDefault(), PovCount = Numbers(lines, "povs").FirstOrDefault() };
		}

		public IList<DeviceObjectInstance> GetObjects()
		{
			return Enumerable.Range(0, 6).Select(i => new DeviceObjectInstance { ObjectType = ObjectDeviceType.Axis }).ToList();
		}

		public ObjectProperties GetObjectPropertiesById(int objectId)
		{
			return new ObjectProperties(this);
		}

		/// <summary>
		/// Fails, as for an unplugged device, once the pad file is gone.
		/// </summary>
		public Result Acquire()
		{
			return Result.Record(!File.Exists(Information.PadFile));
		}

		public Result Unacquire()
		{
			return Result.Record(false);
		}

		public Result Poll()
		{
			return Result.Record(ReadPadFile(Information.PadFile) == null);
		}

		/// <summary>
		/// Buttons and points of view beyond the device's counts read as released and centred, and
		/// axis values are held inside the range that SetRange set.
		/// </summary>
		public JoystickState GetCurrentState()
		{
			JoystickState state = new JoystickState();
			Dictionary<string, string> lines = ReadPadFile(Information.PadFile);
			Result.Record(lines == null);
			if (lines == null)
				return state;

			foreach (int button in Numbers(lines, "pressed").Where(b => b >= 0 && b < Capabilities.ButtonCount))
				state.Buttons[button] = true;
			int[] povs = Numbers(lines, "pov");
			for (int i = 0; i < povs.Length && i < Capabilities.PovCount && i < state.PointOfViewControllers.Length; i++)
				state.PointOfViewControllers[i] = povs[i];

			state.X = Axis(lines, "x");
			state.Y = Axis(lines, "y");
			state.Z = Axis(lines, "z");
			state.RotationX = Axis(lines, "rx");
			state.RotationY = Axis(lines, "ry");
			state.RotationZ = Axis(lines, "rz");
			return state;
		}

		public void Dispose()
		{
			_disposed = true;
		}

		private int Axis(Dictionary<string, string> lines, string key)
		{
			int value = Numbers(lines, key).FirstOrDefault();
			return Math.Min(Math.Max(value, LowerBound), UpperBound);
		}

		private static int[] Numbers(Dictionary<string, string> lines, string key)
		{
			string text;
			if (!lines.TryGetValue(key, out text))
				return new int[0];
			return text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
		}

		/// <summary>
		/// Each line is a key and the rest of the line; null when the file cannot be read.
		/// </summary>
		internal static Dictionary<string, string> ReadPadFile(string padFile)
		{
			string[] fileLines;
			try
			{
				fileLines = File.ReadAllLines(padFile);
			}
			catch (IOException)
			{
				return null;
			}

			Dictionary<string, string> lines = new Dictionary<string, string>();
			foreach (string line in fileLines)
			{
				string[] parts = line.Trim().Split(new[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length > 0)
					lines[parts[0].ToLowerInvariant()] = parts.Length > 1 ? parts[1].Trim() : "";
			}
			return lines;
		}
	}

	public class JoystickState
	{
		internal bool[] Buttons = new bool[128];
		internal int[] PointOfViewControllers = { -1, -1, -1, -1 };

		public int X { get; internal set; }
		public int Y { get; internal set; }
		public int Z { get; internal set; }
		public int RotationX { get; internal set; }
		public int RotationY { get; internal set; }
		public int RotationZ { get; internal set; }

		public bool IsPressed(int button)
		{
			return Buttons[button];
		}

		public int[] GetPointOfViewControllers()
		{
			return (int[])PointOfViewControllers.Clone();
		}
	}
}
