using System;

namespace XnInput
{
	/// <summary>
	/// Static settings shared by the whole library, with one value for the whole program.
	/// </summary>
	public class ContextSettings
	{
		/// <summary>
		/// Screen dimensions to be used as a reference for things like mouse input.
		/// </summary>
		public static int ScreenWidth;
		public static int ScreenHeight;

		/// <summary>
		/// Determines if the mouse cursor is visible.
		/// </summary>
		public static bool MouseVisible;

		/// <summary>
		/// Handle of the window that defines the input context.
		/// </summary>
		internal static IntPtr ApplicationHandle;
	}
}
