/*
 * Tests of the XnRemote tray program against a live MainForm that Remote builds on its own UI
 * thread, with pad state set through Pads. Results are read from the cursor position, the
 * mouse_event lines captured from standard output, the keys a test window receives, and private
 * MainForm fields reached by reflection. Remote.Dispose exits the program and clears the static
 * event handlers, since these outlive each MainForm.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using XnInput;
using XnRemote;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace Tests
{
	/// <summary>
	/// XnRemote as Program starts it: MainForm made on a thread that then runs the message loop, with
	/// one pad attached and, unless kept, the settings file removed so that the defaults are written.
	/// </summary>
	public sealed class Remote : IDisposable
	{
		/// <summary>
		/// Sits beside the MainForm assembly; deleting it makes the program write its defaults on
		/// start.
		/// </summary>
		public static readonly string SettingsFile = Path.Combine(Path.GetDirectoryName(typeof(MainForm).Assembly.Location), "XnRemote.xml");

		public MainForm Form;
		public readonly UiThread Ui;
		private bool _exited;

		public Remote(bool keepSettings = false)
		{
			if (!keepSettings)
				File.Delete(SettingsFile);
			Pads.Attach("pad1");
			Ui = new UiThread(() => Form = new MainForm());
		}

		public object Field(string name)
		{
			// Reads a private instance field by name, so the names used here must match MainForm's
			// fields.
			return typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
		}

		public Menu.MenuItemCollection Menu
		{
			get { return ((ContextMenu)Field("_menu")).MenuItems; }
		}

		public void Click(string item)
		{
			// First throws if no item has that exact text, and the first item's text switches
			// between Activate and Deactivate.
			Ui.Invoke(() => Menu.Cast<MenuItem>().First(i => i.Text == item).PerformClick());
		}

		public static T WaitForWindow<T>() where T : Form
		{
			T window = null;
			// Waits until the window is open and has a handle, since Invoke on it needs one.
			Assert.True(Pads.WaitFor(() => (window = Application.OpenForms.OfType<T>().FirstOrDefault()) != null && window.IsHandleCreated));
			return window;
		}

		/// <summary>
		/// Chooses Exit from the menu; true when the message loop then ends.
		/// </summary>
		public bool Exit()
		{
			Click("Exit");
			_exited = true;
			return Ui.Join();
		}

		/// <summary>
		/// Ends the program, then stops what MainForm leaves behind in this process, its timer and
		/// its handlers on the static events, so that the next test's MainForm runs alone.
		/// </summary>
		public void Dispose()
		{
			if (!_exited)
				Exit();
			((Timer)Field("_timer")).Dispose();
			InputManager.DisposeInstance();
			// Each public static event of InputManager and Settings is cleared by setting the
			// private static field of the same name to null, which drops all of its handlers at
			// once.
			foreach (Type type in new[] { typeof(InputManager), typeof(Settings) })
				foreach (EventInfo e in type.GetEvents(BindingFlags.Public | BindingFlags.Static))
					type.GetField(e.Name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
		}
	}

	public class MainFormTests
	{
		[Fact]
		public void StartsInTheTrayPollingEvery16MsAndActiveOnlyWhenActivateOnStartIsSet()
		{
			using (Remote remote = new Remote())
			{
				NotifyIcon icon = (NotifyIcon)remote.Field("_icon");
				Assert.Equal("XnRemote", icon.Text);
				Assert.True(icon.Visible);
				// The first item starts as Deactivate because the remote starts active with the
				// defaults.
				Assert.Equal(new[] { "Deactivate", "Settings", "-", "About", "-", "Exit" }, remote.Menu.Cast<MenuItem>().Select(i => i.Text));
				Assert.Equal(16, remote.Ui.Invoke(() => ((Timer)remote.Field("_timer")).Interval));
				Assert.True(MainForm.RemoteEnabled);
				Assert.False(remote.Form.Visible);
				Assert.Contains("<ScrollSpeed>120</ScrollSpeed>", File.ReadAllText(Remote.SettingsFile));
				// Saved so that the second Remote, which keeps the file, starts inactive.
				AppSettings.GetInstance().ActivateOnStart = false;
				AppSettings.GetInstance().SaveSettings();
			}
			using (Remote remote = new Remote(keepSettings: true))
			{
				Assert.False(MainForm.RemoteEnabled);
				Assert.Equal("Activate", remote.Menu[0].Text);
			}
		}

		[Fact]
		public void TheMenuItemFlipsTheStateAndItsOwnText()
		{
			using (Remote remote = new Remote())
			{
				remote.Click("Deactivate");
				Assert.False(MainForm.RemoteEnabled);
				remote.Click("Activate");
				Assert.True(MainForm.RemoteEnabled);
				Assert.Equal("Deactivate", remote.Menu[0].Text);
			}
		}

		[Fact]
		public void EachStickMovesTheCursorAtItsOwnSpeed()
		{
			using (Remote remote = new Remote())
			{
				remote.Ui.Invoke(() => Cursor.Position = new Point(400, 300));
				Pads.Set("pad1", "x 1000");
				Assert.True(Pads.WaitFor(() => remote.Ui.Invoke(() => Cursor.Position.X) >= 500));
				Pads.Set("pad1", "");
				// A push along x alone leaves Y where it was.
				Assert.Equal(300, remote.Ui.Invoke(() => Cursor.Position.Y));

				// The right stick is slower: 3 pixels a poll against 10.
				Pads.Set("pad1", "ry -1000");
				Assert.True(Pads.WaitFor(() => remote.Ui.Invoke(() => Cursor.Position.Y) <= 270));
				Pads.Set("pad1", "");
				// 300 minus any number of 3-pixel steps stays divisible by 3, for example 270
				// after ten polls.
				Assert.True(remote.Ui.Invoke(() => Cursor.Position.Y) % 3 == 0);
			}
		}

		[Fact]
		public void AAndBAndXPressAndReleaseTheLeftRightAndMiddleMouseButtons()
		{
			using (StandardOutput stdout = new StandardOutput())
			using (Remote remote = new Remote())
			{
				foreach (int button in new[] { 0, 1, 2 })
				{
					Pads.Set("pad1", "pressed " + button);
					// Each press and each release makes one call, so button b brings the count to
					// 2b+1 and then 2b+2; B, button 1, gives 3 then 4.
					Assert.True(Pads.WaitFor(() => Calls(stdout.Text).Count == 2 * button + 1));
					Pads.Set("pad1", "");
					Assert.True(Pads.WaitFor(() => Calls(stdout.Text).Count == 2 * button + 2));
				}
				// The first six characters are the flags; each button gives its press and then its
				// release.
				Assert.Equal(new[] { "0x0002", "0x0004", "0x0008", "0x0010", "0x0020", "0x0040" }, Calls(stdout.Text).Select(c => c.Substring(0, 6)));
			}
		}

		[Fact]
		public void TheRightTriggerScrollsUpAndTheLeftDownByTheScrollSpeed()
		{
			using (StandardOutput stdout = new StandardOutput())
			using (Remote remote = new Remote())
			{
				Pads.Set("pad1", "z -1000");
				// z -1000 is the right trigger; waiting for two calls shows the wheel is sent
				// again on later polls while it is held.
				Assert.True(Pads.WaitFor(() => Calls(stdout.Text).Count >= 2));
				Pads.Set("pad1", "z 1000");
				// The left trigger scrolls by the negative scroll speed, -120 with the defaults.
				Assert.True(Pads.WaitFor(() => Calls(stdout.Text).Any(c => c.EndsWith("wheel=-120"))));
				Pads.Set("pad1", "");
				// Every call before the first downward one is an upward scroll of 120 with no
				// cursor movement.
				Assert.All(Calls(stdout.Text).TakeWhile(c => !c.EndsWith("-120")), c => Assert.Equal("0x0800 dx=0 dy=0 wheel=120", c));
			}
		}

		[Fact]
		public void TheDPadAndButtonsSendTheirKeysToTheActiveWindow()
		{
			List<Keys> keys = new List<Keys>();
			using (Remote remote = new Remote())
			{
				Form window = remote.Ui.Invoke(() =>
				{
					Form target = new Form();
					target.KeyPreview = true;
					target.KeyDown += (sender, e) => keys.Add(e.KeyCode);
					target.Show();
					return target;
				});
				Assert.True(Pads.WaitFor(() => remote.Ui.Invoke(() => Form.ActiveForm == window)));

				// Each tap sends one key, LB, RB, Y and Start theirs on release. Mono's SendKeys gives
				// {Esc} no key code, so RB's key is only counted.
				string[] presses = { "pov 27000", "pov 9000", "pov 0", "pov 18000", "pressed 4", "pressed 3", "pressed 6", "pressed 5" };
				// Matched by index with presses: pov 27000 sends Left, pressed 4 sends Enter, and
				// the last, pressed 5, is only counted.
				Keys[] sent = { Keys.Left, Keys.Right, Keys.Up, Keys.Down, Keys.Enter, Keys.Back, Keys.Space, Keys.None };
				for (int i = 0; i < presses.Length; i++)
				{
					keys.Clear();
					Pads.Set("pad1", presses[i]);
					// Held for 100 ms, several 16 ms polls, before the release.
					Thread.Sleep(100);
					Pads.Set("pad1", "");
					Assert.True(Pads.WaitFor(() => keys.Count > 0));
					// A further wait lets any extra key arrive, so the check below proves exactly
					// one key per tap.
					Thread.Sleep(100);
					Assert.Equal(new[] { sent[i] }, remote.Ui.Invoke(() => keys.ToArray()));
				}
				remote.Ui.Invoke(() => window.Dispose());
			}
		}

		[Fact]
		public void HoldingLBAndRBOverTwoSecondsTogglesTheRemoteOnce()
		{
			using (Remote remote = new Remote())
			{
				Pads.Set("pad1", "pressed 4 5");
				// No toggle within 1.8 s, one by 2.8 s, and none back within another 0.5 s even
				// though both are still held.
				Assert.False(Pads.WaitFor(() => !MainForm.RemoteEnabled, 1800));
				Assert.True(Pads.WaitFor(() => !MainForm.RemoteEnabled, 1000));
				Assert.False(Pads.WaitFor(() => MainForm.RemoteEnabled, 500));
				Pads.Set("pad1", "");
				Assert.Equal("Activate", remote.Ui.Invoke(() => remote.Menu[0].Text));
			}
		}

		[Fact]
		public void PollingSlowsAfterFiveIdleSecondsAndComesBackOnInput()
		{
			using (Remote remote = new Remote())
			{
				Timer timer = (Timer)remote.Field("_timer");
				// The interval stays 16 for 4.8 s, turns 200 within the next 1.5 s, and a pressed
				// button brings back 16.
				Assert.False(Pads.WaitFor(() => remote.Ui.Invoke(() => timer.Interval) != 16, 4800));
				Assert.True(Pads.WaitFor(() => remote.Ui.Invoke(() => timer.Interval) == 200, 1500));
				Pads.Set("pad1", "pressed 3");
				Assert.True(Pads.WaitFor(() => remote.Ui.Invoke(() => timer.Interval) == 16));
			}
		}

		[Fact]
		public void TheSettingsWindowSwitchesTheRemoteBothWaysAndSavesTheSettings()
		{
			// Starting disabled makes Save take the Enable branch.
			AutoStarter.Disable();
			using (Remote remote = new Remote())
			{
				remote.Click("Settings");
				Settings settings = Remote.WaitForWindow<Settings>();
				CheckBox[] checkBoxes = settings.Controls.OfType<CheckBox>().ToArray();
				// The numbers are in the order added: left stick speed, right stick speed, scroll
				// speed.
				NumericUpDown[] numbers = settings.Controls.OfType<NumericUpDown>().ToArray();
				Assert.Equal(new[] { "Remote active", "Activate on start", "Start with the system" }, checkBoxes.Select(c => c.Text));

				// Changed on the settings window's own thread; unchecking must turn the remote off
				// and the menu to Activate.
				settings.Invoke(new MethodInvoker(() => checkBoxes[0].Checked = false));
				Assert.True(Pads.WaitFor(() => !MainForm.RemoteEnabled));
				Assert.Equal("Activate", remote.Ui.Invoke(() => remote.Menu[0].Text));
				remote.Click("Activate");
				// The menu's change comes back to the box by BeginInvoke. The echo guard keeps it
				// from switching the remote off again within 300 ms.
				Assert.True(Pads.WaitFor(() => (bool)settings.Invoke(new Func<bool>(() => checkBoxes[0].Checked))));
				Assert.False(Pads.WaitFor(() => !MainForm.RemoteEnabled, 300));

				settings.Invoke(new MethodInvoker(() =>
				{
					checkBoxes[1].Checked = false;
					// 12.5 fits because the left speed box shows one decimal place.
					numbers[0].Value = 12.5m;
					numbers[1].Value = 4;
					numbers[2].Value = 240;
					checkBoxes[2].Checked = true;
					settings.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
				}));
				Assert.True(Pads.WaitFor(() => settings.IsDisposed));
			}
			AppSettings.LoadSettings();
			AppSettings saved = AppSettings.GetInstance();
			Assert.Equal(new object[] { false, 12.5f, 4f, 240 }, new object[] { saved.ActivateOnStart, saved.MouseSpeedLeft, saved.MouseSpeedRight, saved.ScrollSpeed });
			Assert.True(AutoStarter.IsEnabled);
			// Restored so later runs start without the startup shortcut.
			AutoStarter.Disable();
		}

		[Fact]
		public void AutoStarterEnablesAndDisablesTheStartupShortcut()
		{
			AutoStarter.Disable();
			Assert.False(AutoStarter.IsEnabled);
			AutoStarter.Enable();
			Assert.True(AutoStarter.IsEnabled);
			// The shortcut file's first line must name this executable as its target.
			Assert.Equal("TargetPath=" + Application.ExecutablePath, File.ReadLines(Environment.GetFolderPath(Environment.SpecialFolder.Startup) + "\\XnRemote.lnk").First());
			AutoStarter.Disable();
			// A second Disable with nothing to remove must not fail.
			AutoStarter.Disable();
			Assert.False(AutoStarter.IsEnabled);

			// The registry mode, with the Run key that Windows always has.
			Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Dispose();
			AutoStarter.StartMode = AutoStarter.Mode.Registry;
			try
			{
				AutoStarter.Disable();
				AutoStarter.Enable();
				Assert.True(AutoStarter.IsEnabled);
				AutoStarter.Disable();
				Assert.False(AutoStarter.IsEnabled);
			}
			finally
			{
				// Restored in finally, so later tests use the startup folder mode even when an
				// assertion fails.
				AutoStarter.StartMode = AutoStarter.Mode.StartupFolder;
			}
		}

		[Fact]
		public void TheAboutWindowShowsTheNameAndVersion()
		{
			using (Remote remote = new Remote())
			{
				remote.Click("About");
				About about = Remote.WaitForWindow<About>();
				// The label starts with the assembly name and its three-part version.
				Assert.StartsWith("XnRemote 1.0.0", about.Controls.OfType<Label>().Single().Text);
				about.Invoke(new MethodInvoker(about.Close));
			}
		}

		[Fact]
		public void APadPluggedInOrUnpluggedIsFoundThroughTheDeviceChangeMessage()
		{
			using (Remote remote = new Remote())
			{
				// No test code calls CheckDevices here, so MainForm must notice the new pad on its
				// own.
				Pads.Set("pad2", "");
				Assert.True(Pads.WaitFor(() => remote.Ui.Invoke(() => InputManager.GetInstance().IsConnected(PlayerIndex.PlayerTwo))));
				File.Delete(Path.Combine(Pads.Folder, "pad1"));
				Assert.True(Pads.WaitFor(() => !remote.Ui.Invoke(() => InputManager.GetInstance().IsConnected(PlayerIndex.PlayerOne))));
			}
		}

		[Fact]
		public void ExitEndsTheProgramAndRemovesTheTrayIcon()
		{
			using (Remote remote = new Remote())
			{
				bool iconRemoved = false;
				((NotifyIcon)remote.Field("_icon")).Disposed += (sender, e) => iconRemoved = true;
				Assert.True(remote.Exit());
				Assert.True(remote.Form.IsDisposed);
				// The tray icon is disposed on exit, which removes it from the tray.
				Assert.True(iconRemoved);
			}
		}

		private static List<string> Calls(string stdout)
		{
			// Substring(18) drops the 18-character prefix mouse_event flags=, leaving lines such
			// as 0x0800 dx=0 dy=0 wheel=120.
			return stdout.Split('\n').Where(l => l.StartsWith("mouse_event flags=")).Select(l => l.Substring(18)).ToList();
		}
	}
}
