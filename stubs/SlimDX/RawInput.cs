// Stand-in for SlimDX.RawInput and SlimDX.Multimedia, with only the members that XnInput calls: the
// keyboard is read from the key messages that reach this program's Windows Forms windows.
using System;
using System.Windows.Forms;
using SlimDX.Multimedia;

namespace SlimDX.Multimedia
{
	public enum UsagePage
	{
		Generic = 1
	}

	public enum UsageId
	{
		Keyboard = 6
	}
}

namespace SlimDX.RawInput
{
	public enum DeviceFlags
	{
		None
	}

	/// <summary>
	/// Each state has the number of the window message that carries it.
	/// </summary>
	public enum KeyState
	{
		KeyDown = 0x0100,
		KeyUp = 0x0101,
		SystemKeyDown = 0x0104,
		SystemKeyUp = 0x0105
	}

	public class KeyboardInputEventArgs : EventArgs
	{
		public Keys Key { get; private set; }
		public KeyState State { get; private set; }

		internal KeyboardInputEventArgs(Keys key, KeyState state)
		{
			Key = key;
			State = state;
		}
	}

	public static class Device
	{
		private static KeyMessageFilter _filter;

		public static event EventHandler<KeyboardInputEventArgs> KeyboardInput;

		/// <summary>
		/// Installs the message filter once; registering again changes nothing.
		/// </summary>
		public static void RegisterDevice(UsagePage usagePage, UsageId usageId, DeviceFlags flags)
		{
			if (_filter != null)
				return;
			_filter = new KeyMessageFilter();
			Application.AddMessageFilter(_filter);
		}

		private class KeyMessageFilter : IMessageFilter
		{
			public bool PreFilterMessage(ref Message m)
			{
				EventHandler<KeyboardInputEventArgs> handler = KeyboardInput;
				if (handler != null && Enum.IsDefined(typeof(KeyState), m.Msg))
					handler(null, new KeyboardInputEventArgs((Keys)(int)m.WParam & Keys.KeyCode, (KeyState)m.Msg));
				return false;
			}
		}
	}
}
