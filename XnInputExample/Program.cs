/*
 * Console test host for XnInput: the handlers go onto InputManager's static events before
 * CreateInstance, so the connection events raised while the instance is created are printed too. A
 * WinForms timer then drives Update on the window's own thread. Each call passes the seconds a
 * stopwatch measured since the previous tick. Closing the window stops that timer before the
 * instance is disposed.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using XnInput;

namespace XnInputExample
{
	/// <summary>
	/// Does the host's part for XnInput and no more: this window's handle goes to InputManager, a
	/// timer calls Update with the real elapsed seconds, and every event is written as one line on
	/// stdout. In the window F2 prints FindControl's result and F5 calls CheckDevices.
	/// </summary>
	public class Program : Form
	{
		/// <summary>
		/// A WinForms timer, so each tick runs on the same thread that created InputManager.
		/// </summary>
		private Timer _timer = new Timer();
		private Stopwatch _sinceUpdate = new Stopwatch();

		[STAThread]
		public static void Main()
		{
			Application.Run(new Program());
		}

		public Program()
		{
			Text = "XnInput example";
			InputManager.OnGamepadConnectivityChanged += (s, e) => Console.WriteLine("Gamepad " + (e.Connected ? "connected" : "disconnected") + ": " + e.Player + " " + e.Name);
			InputManager.OnKeyboardConnectivityChanged += (s, e) => Console.WriteLine("Keyboard " + (e.Connected ? "connected" : "disconnected") + ": " + e.Name);
			InputManager.OnPressed += (s, e) => WriteGamepad("Pressed", e);
			InputManager.OnHeld += (s, e) => WriteGamepad("Held", e);
			InputManager.OnReleased += (s, e) => WriteGamepad("Released", e);
			InputManager.OnKeyboardPressed += (s, e) => WriteKeyboard("Pressed", e);
			InputManager.OnKeyboardHeld += (s, e) => WriteKeyboard("Held", e);
			InputManager.OnKeyboardReleased += (s, e) => WriteKeyboard("Released", e);

			InputManager.CreateInstance(Handle);
			_timer.Interval = 100;
			_timer.Tick += (s, e) =>
			{
				// The measured gap, not the nominal 100 ms, is what held durations add up from; a
				// tick 0.105 s after the last one passes 0.105.
				InputManager.GetInstance().Update(_sinceUpdate.Elapsed.TotalSeconds);
				_sinceUpdate.Restart();
			};
			// Started before the timer, so the first tick measures from construction.
			_sinceUpdate.Start();
			_timer.Start();
		}

		private static void WriteGamepad(string kind, GamepadEventArgs e)
		{
			Console.WriteLine("Gamepad " + kind + ": player " + e.PlayerIndex + " " + e.InputButton + " " + e.RangeX + " " + e.RangeY + " held " + e.HeldDuration.ToString("0.000"));
		}

		private static void WriteKeyboard(string kind, KeyboardEventArgs e)
		{
			Console.WriteLine("Keyboard " + kind + ": " + e.Key + " held " + e.HeldDuration.ToString("0.000") + (e.Alt ? " Alt" : "") + (e.Shift ? " Shift" : "") + (e.Ctrl ? " Ctrl" : "") + (e.Win ? " Win" : ""));
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (e.KeyCode == Keys.F2)
			{
				InputManager.FoundControlElement found = InputManager.GetInstance().FindControl();
				// Null means nothing is active; otherwise Button is checked first, then Cross, and
				// Axis is used only when both are null.
				if (found == null)
					Console.WriteLine("FindControl: nothing");
				else if (found.Button != null)
					Console.WriteLine("FindControl: " + found.Player + " button " + found.Button.Number);
				else if (found.Cross != null)
					Console.WriteLine("FindControl: " + found.Player + " point of view " + found.Cross.Number);
				else
					Console.WriteLine("FindControl: " + found.Player + " axis " + found.Axis.AxisNumber + " " + found.Axis.AxisDirection);
			}
			else if (e.KeyCode == Keys.F5)
			{
				InputManager.GetInstance().CheckDevices();
			}
			base.OnKeyDown(e);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// Stopped first, since a tick after DisposeInstance would call GetInstance, which
			// throws once no instance exists.
			_timer.Stop();
			InputManager.DisposeInstance();
			base.OnFormClosed(e);
		}
	}
}
