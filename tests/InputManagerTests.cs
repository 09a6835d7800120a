/*
 * Tests of InputManager driven by the pad state that the Pads helper sets, given as lines such as
 * pressed 4 or x 600, with each pad a file in Pads.Folder. Recorder subscribes to the static
 * events before creating the single instance and unsubscribes only after disposing it. The
 * connection events of both creation and disposal therefore land in its Events list. Tests clear
 * that list when only later events matter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using XnInput;
using XnInput.Gamepad;
using Xunit;

namespace Tests
{
	/// <summary>
	/// InputManager created as a host creates it, with each event it raises written as one line.
	/// </summary>
	public sealed class Recorder : IDisposable
	{
		public readonly List<string> Events = new List<string>();
		public readonly InputManager Input;

		/// <summary>
		/// The default zero handle is enough for the pad tests; the keyboard test passes a real
		/// window's handle.
		/// </summary>
		public Recorder(IntPtr handle = default(IntPtr))
		{
			InputManager.OnGamepadConnectivityChanged += OnGamepadConnectivity;
			InputManager.OnKeyboardConnectivityChanged += OnKeyboardConnectivity;
			InputManager.OnPressed += OnPressed;
			InputManager.OnHeld += OnHeld;
			InputManager.OnReleased += OnReleased;
			InputManager.OnKeyboardPressed += OnKeyboardPressed;
			InputManager.OnKeyboardReleased += OnKeyboardReleased;
			Input = InputManager.CreateInstance(handle);
		}

		private void OnGamepadConnectivity(object sender, InputDeviceConnectivityArgs e) { Events.Add("Gamepad " + e.Player + " " + e.Name + " " + e.Connected); }
		private void OnKeyboardConnectivity(object sender, InputDeviceConnectivityArgs e) { Events.Add("Keyboard " + e.Player + " " + e.Connected); }
		private void OnPressed(object sender, GamepadEventArgs e) { AddGamepad("Pressed", e); }
		private void OnHeld(object sender, GamepadEventArgs e) { AddGamepad("Held", e); }
		private void OnReleased(object sender, GamepadEventArgs e) { AddGamepad("Released", e); }
		private void OnKeyboardPressed(object sender, KeyboardEventArgs e) { AddKeyboard("KeyPressed", e); }
		private void OnKeyboardReleased(object sender, KeyboardEventArgs e) { AddKeyboard("KeyReleased", e); }

		private void AddGamepad(string kind, GamepadEventArgs e)
		{
			// Invariant culture and 0.## keep the lines stable: 1.0 prints as 1, 0.5 as 0.5, and a
			// summed 0.1 + 0.1 as 0.2.
			Events.Add(FormattableString.Invariant($"{kind} {e.PlayerIndex} {e.InputButton} {e.RangeX:0.##} {e.RangeY:0.##} {e.HeldDuration:0.##}"));
		}

		private void AddKeyboard(string kind, KeyboardEventArgs e)
		{
			Events.Add(kind + " " + e.Key + (e.Alt ? " Alt" : "") + (e.Shift ? " Shift" : "") + (e.Ctrl ? " Ctrl" : "") + (e.Win ? " Win" : ""));
		}

		public void Dispose()
		{
			// Disposed before unsubscribing, so the disconnect events are still recorded.
			InputManager.DisposeInstance();
			InputManager.OnGamepadConnectivityChanged -= OnGamepadConnectivity;
			InputManager.OnKeyboardConnectivityChanged -= OnKeyboardConnectivity;
			InputManager.OnPressed -= OnPressed;
			InputManager.OnHeld -= OnHeld;
			InputManager.OnReleased -= OnReleased;
			InputManager.OnKeyboardPressed -= OnKeyboardPressed;
			InputManager.OnKeyboardReleased -= OnKeyboardReleased;
		}
	}

	public class InputManagerTests
	{
		[Fact]
		public void OneInstanceConnectsEveryDeviceAndItsDisposalAllowsANewOne()
		{
			Pads.Attach("pad1", "pad2");
			using (Recorder host = new Recorder())
			{
				Assert.Same(host.Input, InputManager.GetInstance());
				Assert.ThrowsAny<Exception>(() => InputManager.CreateInstance(IntPtr.Zero));
				Assert.True(host.Input.IsConnected(PlayerIndex.PlayerTwo));
				Assert.False(host.Input.IsConnected(PlayerIndex.PlayerThree));

				InputManager.DisposeInstance();
				// Creation connects the pads in player order and then the keyboard; disposal
				// disconnects the keyboard first.
				Assert.Equal(new[] { "Gamepad PlayerOne pad1 True", "Gamepad PlayerTwo pad2 True", "Keyboard None True", "Keyboard None False", "Gamepad PlayerOne pad1 False", "Gamepad PlayerTwo pad2 False" }, host.Events);
				Assert.ThrowsAny<Exception>(() => InputManager.GetInstance());
				// Allowed again after disposal; the using block's Dispose disposes this new one.
				InputManager.CreateInstance(IntPtr.Zero);
			}
		}

		[Fact]
		public void AButtonIsPressedHeldWithItsTimeAddingUpAndReleasedUnderItsConfiguredName()
		{
			Pads.Attach("pad1");
			using (Recorder host = new Recorder())
			{
				host.Events.Clear();
				// Physical button 4 is reported as LeftButton. Three updates of 0.1 s give Pressed
				// at 0, Held at 0.1 and Released at 0.2, with RangeX 1 while down and 0 on
				// release.
				Pads.Set("pad1", "pressed 4");
				host.Input.Update(0.1);
				host.Input.Update(0.1);
				Pads.Set("pad1", "");
				host.Input.Update(0.1);
				Assert.Equal(new[] { "Pressed 0 LeftButton 1 0 0", "Held 0 LeftButton 1 0 0.1", "Released 0 LeftButton 0 0 0.2" }, host.Events);
			}
		}

		[Fact]
		public void TheDPadGivesTheVectorOfEachOfItsEightDirections()
		{
			// POV values step by 4500, so direction 2 sends 9000 and expects the vector 1 0; pov
			// -1 is the centred state that releases the DPad.
			string[] vectors = { "0 1", "1 1", "1 0", "1 -1", "0 -1", "-1 -1", "-1 0", "-1 1" };
			Pads.Attach("pad1");
			using (Recorder host = new Recorder())
			{
				for (int direction = 0; direction < 8; direction++)
				{
					host.Events.Clear();
					Pads.Set("pad1", "pov " + direction * 4500);
					host.Input.Update(0.1);
					host.Input.Update(0.1);
					Pads.Set("pad1", "pov -1");
					host.Input.Update(0.1);
					Assert.Equal(new[] { "Pressed 0 DPad " + vectors[direction] + " 0", "Held 0 DPad " + vectors[direction] + " 0.1", "Released 0 DPad 0 0 0.2" }, host.Events);
				}
			}
		}

		[Fact]
		public void TriggersAndSticksIgnoreTheDeadZoneAndReportTheirDirectedDepth()
		{
			Pads.Attach("pad1");
			using (Recorder host = new Recorder())
			{
				host.Events.Clear();
				// Readings this small give no event at all.
				Pads.Set("pad1", "z 150\nx -190\nry 100");
				host.Input.Update(0.1);
				Assert.Empty(host.Events);

				// z 600 reports LeftTrigger 0.5, and y -600 gives RangeY 0.5, so a negative y
				// reading is a positive stick direction; ry 1000 later gives RightStick 0 -1.
				Pads.Set("pad1", "z 600\nx 600\ny -600");
				host.Input.Update(0.1);
				Pads.Set("pad1", "z -600\nx -1000");
				host.Input.Update(0.1);
				Pads.Set("pad1", "ry 1000");
				host.Input.Update(0.1);
				// When z flips sign in one update, LeftTrigger is released before RightTrigger is
				// pressed, while LeftStick, still off centre at x -1000, is Held.
				Assert.Equal(new[]
				{
					"Pressed 0 LeftTrigger 0.5 0 0", "Pressed 0 LeftStick 0.5 0.5 0",
					"Released 0 LeftTrigger 0.5 0 0.1", "Pressed 0 RightTrigger 0.5 0 0", "Held 0 LeftStick -1 0 0.1",
					"Released 0 RightTrigger 0 0 0.1", "Released 0 LeftStick 0 0 0.2", "Pressed 0 RightStick 0 -1 0"
				}, host.Events);
			}
		}

		[Fact]
		public void KeysTypedIntoTheWindowArePressedAndReleasedWithTheirModifiers()
		{
			Pads.Attach();
			Form window = null;
			Recorder host = null;
			// The window is made and shown on its own UI thread, so the keys it receives pass
			// through a running message loop.
			using (UiThread ui = new UiThread(() => window = new Form()))
			{
				ui.Invoke(() =>
				{
					window.Show();
					host = new Recorder(window.Handle);
				});
				// SendKeys types into the active window, so the test waits for this one to become
				// active.
				Assert.True(Pads.WaitFor(() => ui.Invoke(() => Form.ActiveForm == window)));
				host.Events.Clear();
				ui.Invoke(() => SendKeys.Send("+a"));
				// Update runs on the UI thread, repeated until both keys have been pressed and
				// released.
				Assert.True(Pads.WaitFor(() => ui.Invoke(() =>
				{
					host.Input.Update(0.1);
					return host.Events.Count >= 4;
				})));
				ui.Invoke(() => host.Dispose());
				// Recorder has no OnKeyboardHeld handler, so no Held lines appear; ShiftKey's own
				// press has no Shift flag yet, while its release still does.
				Assert.Equal(new[] { "KeyPressed ShiftKey", "KeyPressed A Shift", "KeyReleased A Shift", "KeyReleased ShiftKey Shift" }, host.Events.Take(4));
			}
		}

		[Fact]
		public void CheckDevicesKeepsAttachedPadsInTheirSlotsAndPutsNewOnesInTheLowestFreeSlot()
		{
			Pads.Attach("pad1", "pad2", "pad3");
			using (Recorder host = new Recorder())
			{
				host.Events.Clear();
				// pad2 is unplugged and pad4 plugged in; the second CheckDevices adds no events,
				// and pad4 takes slot two while pad3 stays in slot three.
				File.Delete(Path.Combine(Pads.Folder, "pad2"));
				Pads.Set("pad4", "");
				host.Input.CheckDevices();
				host.Input.CheckDevices();
				Assert.Equal(new[] { "Gamepad PlayerTwo pad2 False", "Gamepad PlayerTwo pad4 True" }, host.Events);
				Assert.True(host.Input.IsConnected(PlayerIndex.PlayerThree));
				Assert.False(host.Input.IsConnected(PlayerIndex.PlayerFour));

				// A second pad of pad1's model gets its own slot and is read on its own.
				File.WriteAllText(Path.Combine(Pads.Folder, "twin"), "name pad1\nbuttons 12\npressed 0");
				// The twin reports pad1's name and takes the free fourth slot. Its button, down
				// since connection, appears as Held for player index 3 rather than as Pressed.
				host.Input.CheckDevices();
				host.Input.Update(0.1);
				Assert.Equal(new[] { "Gamepad PlayerFour pad1 True", "Held 3 A 1 0 0.1" }, host.Events.Skip(2));
			}
		}

		[Fact]
		public void FindControlTakesAButtonThenTheDPadThenTheAxisPushedFurthest()
		{
			Pads.Attach("pad1", "pad2");
			using (Recorder host = new Recorder())
			{
				Assert.Null(host.Input.FindControl());
				// The pressed button wins over the POV and both axes.
				Pads.Set("pad2", "pressed 7\npov 9000\nx 500\nrz -900");
				InputManager.FoundControlElement found = host.Input.FindControl();
				Assert.Equal(PlayerIndex.PlayerTwo, found.Player);
				Assert.Equal(7, found.Button.Number);

				Pads.Set("pad2", "pov 9000\nx 500\nrz -900");
				Assert.Equal(0, host.Input.FindControl().Cross.Number);

				// rz -900 is pushed further than x 500, so the control found is the negative side
				// of axis 6.
				Pads.Set("pad2", "x 500\nrz -900");
				found = host.Input.FindControl();
				Assert.Equal(6, found.Axis.AxisNumber);
				Assert.Equal(Configuartion.Direction.Negative, found.Axis.AxisDirection);
			}
		}

		[Fact]
		public void APadUsesTheConfigurationSavedUnderItsCleanedName()
		{
			// The file name is the pad name cleaned and lowercased: Remapped (Pad) 2 becomes
			// remappedpad2.xml.
			string file = Path.Combine(Path.GetDirectoryName(typeof(Configuartion).Assembly.Location), "GamepadConfigs", "remappedpad2.xml");
			File.Delete(file);
			Configuartion configuration = Configuartion.LoadSettings("Remapped (Pad) 2");
			Assert.True(File.Exists(file));
			// Loading with no file writes one holding buttons 0 to 9 in order.
			Assert.Equal(Enumerable.Range(0, 10), configuration.Buttons.Select(b => b.Number));
			// Maps A to physical button 11, so the pad below that presses 11 is reported as A.
			configuration.Buttons[0].Number = 11;
			configuration.SaveSettings();

			Pads.Attach();
			File.WriteAllText(Path.Combine(Pads.Folder, "remapped"), "name Remapped (Pad) 2\nbuttons 12\npressed 11");
			using (Recorder host = new Recorder())
			{
				host.Events.Clear();
				host.Input.Update(0.1);
				Assert.Equal(new[] { "Held 0 A 1 0 0.1" }, host.Events);
			}
		}

		[Fact]
		public void RumbleDoesNothingAndNeverFails()
		{
			Pads.Attach("pad1");
			using (Recorder host = new Recorder())
			{
				host.Input.Rumble(PlayerIndex.PlayerOne, 1, 1, 0.5);
				host.Input.Rumble(0.5f, 0.5f, 1.0);
			}
		}
	}
}
