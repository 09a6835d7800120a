/*
 * Carries one keyboard event: the key, how many seconds it has been held and which modifier groups
 * were down.
 */
using System;
using System.Windows.Forms;

namespace XnInput
{
	public class KeyboardEventArgs : EventArgs
	{
		public Keys Key;
		public double HeldDuration;
		public bool Alt;
		public bool Shift;
		public bool Ctrl;
		public bool Win;

		/// <summary>
		/// Win is not set here, so it keeps the field default of false, like the other modifiers.
		/// </summary>
		public KeyboardEventArgs(Keys key, double heldDuration)
		{
			Key = key;
			HeldDuration = heldDuration;
			Alt = false;
			Shift = false;
			Ctrl = false;
		}

		public KeyboardEventArgs(Keys key, double heldDuration, bool alt, bool shift, bool ctrl, bool win)
		{
			Key = key;
			HeldDuration = heldDuration;
			Alt = alt;
			Shift = shift;
			Ctrl = ctrl;
			Win = win;
		}
	}
}
