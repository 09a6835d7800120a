/*
 * Carries one gamepad event: which control, its two-axis range value, the player index as an int
 * and how long the control has been held.
 */
using System;
using SlimDX;

namespace XnInput
{
	public class GamepadEventArgs : EventArgs
	{
		/// <summary>
		/// Gamepad buttons avaliable to use with this class and InputManager class.
		/// </summary>
		public enum Button
		{
			A, B, X, Y,
			LeftButton, RightButton, Start, Back,
			LeftStickButton, RightStickButton, DPad, BigButton, LeftTrigger, RightTrigger, LeftStick, RightStick
		}

		/// <summary>
		/// Matches the sixteen members of Button.
		/// </summary>
		public const int NumberOfButtons = 16;

		public GamepadEventArgs.Button InputButton;
		public float RangeX;
		public float RangeY;
		public int PlayerIndex;
		public double HeldDuration;

		public GamepadEventArgs(PlayerIndex player, Gamepad.Configuartion.ControlName button, Vector2 range, double heldDuration)
		{
			PlayerIndex = (int)player;
			HeldDuration = heldDuration;
			RangeX = range.X;
			RangeY = range.Y;

			// Only ControlName values up to RightStick share Button's numbering. Any other value
			// is logged, and InputButton keeps its default, A.
			if (button <= Gamepad.Configuartion.ControlName.RightStick) {
				InputButton = (Button)button;
			} else {
				Console.WriteLine("Wrong Control Mapping.");
			}
		}

		public GamepadEventArgs(PlayerIndex player, GamepadEventArgs.Button button, Vector2 range, double heldDuration)
		{
			PlayerIndex = (int)player;
			InputButton = button;
			RangeX = range.X;
			RangeY = range.Y;
			HeldDuration = heldDuration;
		}
	}
}
