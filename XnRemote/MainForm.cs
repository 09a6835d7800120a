/*
 * Runs as a hidden tray application that turns gamepad input into mouse and keyboard input. The
 * constructor loads settings, builds the tray menu, starts a WinForms timer and subscribes to the
 * input manager's pressed, held and released events. Each tick advances the input manager by the
 * elapsed time. The handlers move the cursor, click and scroll through user32 mouse_event, and
 * type through SendKeys, but only while RemoteEnabled is true. That flag is toggled by holding
 * both shoulder buttons, by the tray menu, or by Settings events, and polling slows after five
 * seconds without input.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Media;

using XnInput;

namespace XnRemote
{
	public class MainForm : System.Windows.Forms.Form
	{
		#region Nested Types
		// Used for mouse input simulation methods.
		public const int MOUSEEVENTF_LEFTDOWN  = 0x00000002;
		public const int MOUSEEVENTF_LEFTUP    = 0x00000004;
		public const int MOUSEEVENTF_RIGHTDOWN = 0x00000008;
		public const int MOUSEEVENTF_RIGHTUP   = 0x00000010;
		/// <summary>
		/// In user32, 0x20 and 0x40 are the middle-button down and up flags, which is how
		/// PerformWheelButtonDown and PerformWheelButtonUp use them. With MOUSEEVENTF_WHEEL, the
		/// cButtons argument carries the scroll amount.
		/// </summary>
		public const int MOUSEEVENTF_WHEELDOWN = 0x00000020;
		public const int MOUSEEVENTF_WHEELUP   = 0x00000040;
		public const int MOUSEEVENTF_WHEEL     = 0x00000800;

		#endregion

		#region Fields (22) 

		private System.ComponentModel.IContainer components;

		private NotifyIcon _icon;
		private ContextMenu _menu;
		private MenuItem _activateMenuItem;

		/// <summary>
		/// A WinForms timer raises Tick on the UI thread, so the input handlers and the fields they
		/// share run on that one thread.
		/// </summary>
		private System.Windows.Forms.Timer _timer;
		/// <summary>
		/// Measures the gap between ticks. Update passes it to InputManager in seconds, then
		/// restarts it.
		/// </summary>
		private Stopwatch _timeSinceLastUpdate;
		/// <summary>
		/// Restarted on every handled input. Update compares it with 5000 ms to pick the polling
		/// interval.
		/// </summary>
		private Stopwatch _timeSinceLastInput;

		// Settings variables
		private float _activateHoldDuration = 2.0f;
		/// <summary>
		/// Intervals are in milliseconds. At 16 the timer ticks about 60 times a second, and at 200
		/// it ticks five times a second.
		/// </summary>
		private int _updateRateActive       = 16;
		private int _updateRateAfter5Sec    = 200;
		private int _updateRateInactive     = 1000;

		// Local variables
		private float _mouseX;
		/// <summary>
		/// Cursor position is kept as floats so fractional stick movement accumulates. For example,
		/// adding 0.3 per event moves the cursor from 100.0 to 100.3 (pixel 100) and then to 100.6
		/// (pixel 101).
		/// </summary>
		private float _mouseY;
		/// <summary>
		/// Set once a two-button hold has toggled the remote, and cleared when either shoulder
		/// button is released. This makes a continued hold toggle only once.
		/// </summary>
		private bool  _activateSwitched;
		/// <summary>
		/// Latest held durations of the two shoulder buttons. Both must exceed
		/// _activateHoldDuration to toggle.
		/// </summary>
		private float _holdLeftButton;
		private float _holdRightButton;

		/// <summary>
		/// Static and read or written only through the lock in RemoteEnabled, so code on any thread
		/// can query or set it.
		/// </summary>
		private static bool _remoteEnabled;

		private static object _remoteEnabledLock = new object();

		#endregion Fields 


		#region Properties (1) 

		// Remote State
		public static bool RemoteEnabled
		{
			get
			{
				lock (_remoteEnabledLock)
				{
					return _remoteEnabled;
				}
			}
			set
			{
				lock (_remoteEnabledLock)
				{
					_remoteEnabled = value;
				}
			}
		}

		#endregion Properties 

		#region Events and Handlers (4) 

		//Event from Setting
		public static event EventHandler OnToolActivated;
		/// <summary>
		/// Raised by ChangeActiveState with a null sender when its sendEvents argument is true.
		/// </summary>
		public static event EventHandler OnToolDeactivated;

		#endregion Events and Handlers 

		#region Constructors (1) 

		public MainForm()
		{
			InitializeComponent();

			if (this.DesignMode)
			{
				return;
			}

			//Load application settings
			AppSettings.LoadSettings();

			//Activate on startup from app settings
			RemoteEnabled = AppSettings.GetInstance().ActivateOnStart;

			//Create notify icon
			_menu = new ContextMenu();
			// The label shows the action the item will take. ChangeActiveState rewrites it on
			// every toggle.
			_activateMenuItem = new MenuItem(RemoteEnabled ? "Deactivate" : "Activate", OnMenuChangeActiveState);
			_menu.MenuItems.Add(_activateMenuItem);
			_menu.MenuItems.Add("Settings", OnMenuSettings);
			_menu.MenuItems.Add("-");
			_menu.MenuItems.Add("About", OnMenuAbout);
			_menu.MenuItems.Add("-");
			_menu.MenuItems.Add("Exit", OnMenuExit);

			_icon = new NotifyIcon();
			// If the resource name doesn't match, GetManifestResourceStream returns null and
			// creating the Icon fails.
			System.IO.Stream fileStream = Assembly.GetAssembly(this.GetType()).GetManifestResourceStream("XnRemote.Resources.Game.ico");
			_icon.Icon = new Icon(fileStream);
			_icon.Text = "XnRemote";
			_icon.Visible = true;
			_icon.ContextMenu = _menu;

			// Poll devices
			_timer = new System.Windows.Forms.Timer();
			_timer.Interval = this._updateRateActive;
			_timer.Tick += Update;
			// Ticks are dispatched as window messages, so none is handled before the constructor
			// finishes and InputManager exists.
			_timer.Start();

			// Used to help with timing
			_timeSinceLastUpdate = new Stopwatch();
			_timeSinceLastUpdate.Start();
			_timeSinceLastInput = new Stopwatch();
			_timeSinceLastInput.Start();

			// Initialize input manager
			InputManager.CreateInstance(this.Handle);
			InputManager.GetInstance().DeadZone = 0.2f;

			// Subscribe event handlers
			InputManager.OnPressed += OnPressed;
			InputManager.OnHeld += OnHeld;
			InputManager.OnReleased += OnReleased;
			
			// Changes made in Settings toggle the state here without sound and without raising
			// events back.
			Settings.OnToolActivated += OnSettingsActivated;
			Settings.OnToolDeactivated += OnSettingsDeactivated;
}

		#endregion Constructors 
	
		#region Private Methods (18) 

		/// <summary>
		/// At the active rate, the elapsed value passed is about 0.016 seconds. Restarting
		/// afterwards makes each tick measure only its own interval.
		/// </summary>
		private void Update(object sender, EventArgs e)
		{
			// Update devices
			InputManager.GetInstance().Update(_timeSinceLastUpdate.Elapsed.TotalSeconds);
			_timeSinceLastUpdate.Restart();

			if (RemoteEnabled)
			{
				// With the remote enabled and, for example, 5001 ms since the last input, the
				// interval becomes 200. The next input restarts the stopwatch, and the following
				// tick sets 16 again. While the remote is disabled, the interval is left as it
				// was.
				if (_timeSinceLastInput.ElapsedMilliseconds > 5000)
				{
					if (RemoteEnabled) _timer.Interval = _updateRateAfter5Sec;
					else _timer.Interval = _updateRateInactive;
				}
				else
				{
					_timer.Interval = _updateRateActive;
				}
			}
		}

		/// <summary>
		/// Flips the remote state. Callers choose whether to beep and whether to raise
		/// OnToolActivated or OnToolDeactivated. The settings path passes false for events so a
		/// change that came from Settings is not echoed back to it.
		/// </summary>
		internal void ChangeActiveState(bool playSound, bool sendEvents)
		{
			RemoteEnabled = !RemoteEnabled;

		    // The player exists only when playSound is true, and every later use of it is guarded
		    // by the same flag.
		    SoundPlayer player = null;
		    if (playSound)
		    {
		        Stream stream =
		            Assembly.GetAssembly(GetType()).GetManifestResourceStream("XnRemote.Resources.beep.wav");
		        player = new SoundPlayer(stream);
		    }

			if (RemoteEnabled)
			{
				// Switching to the fast rate here takes effect at once instead of waiting for
				// input to be seen on a later tick.
				_timer.Interval = _updateRateActive;
				_activateMenuItem.Text = "Deactivate";

				// Activation and deactivation differ only in the third Rumble argument, so the two
				// states feel different on the controller.
				InputManager.GetInstance().Rumble(0.5f, 0.5f, 1.0);
                if (playSound)
                    player.Play();
			}
			else
			{
				_activateMenuItem.Text = "Activate";

				InputManager.GetInstance().Rumble(0.5f, 0.5f, 0.5);
                if (playSound)
                    player.Play();
			}
			// Clearing both hold values keeps a hold from before the toggle from counting toward
			// the next one.
			_holdRightButton = 0.0f;
			_holdLeftButton = 0.0f;

            if(playSound)
                player.Dispose();

			// Events fire after the flag and menu text are updated, so handlers see the new state.
			if (sendEvents)
			{
				//Raise Events
				if (RemoteEnabled && OnToolActivated != null)
				{
					OnToolActivated(null, EventArgs.Empty);
				}
				if (!RemoteEnabled && OnToolDeactivated != null)
				{
					OnToolDeactivated(null, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Shoulder-button releases reset the hold tracking even while the remote is disabled,
		/// because holding them is also the way to enable it.
		/// </summary>
		private void OnReleased(object sender, GamepadEventArgs e)
		{
			switch (e.InputButton)
			{
				case GamepadEventArgs.Button.LeftButton:
					_holdLeftButton = 0.0f;
					_activateSwitched = false;
					_timeSinceLastInput.Restart();
					break;
				case GamepadEventArgs.Button.RightButton:
					_activateSwitched = false;
					_holdRightButton = 0.0f;
					_timeSinceLastInput.Restart();
					break;
			}

			if (RemoteEnabled)
			{
				switch (e.InputButton)
				{
					// These up events pair with the down events sent for the same buttons in
					// OnPressed.
					case GamepadEventArgs.Button.A:
						this.PerformLeftMouseUp();
						break;
					case GamepadEventArgs.Button.B:
						this.PerformRightMouseUp();
						break;
					case GamepadEventArgs.Button.X:
						this.PerformWheelButtonUp();
						break;
					case GamepadEventArgs.Button.LeftButton:
						// A hold that reached the activation duration was a toggle gesture, not a
						// key press, so no Enter is sent.
						if (e.HeldDuration < _activateHoldDuration)
						{
							SendKeys.Send("{Enter}");
						}
						break;
					case GamepadEventArgs.Button.RightButton:
						// A release at 0.4 seconds sends Esc. A release at 2.3 seconds, after the
						// hold has toggled the state, sends nothing.
						if (e.HeldDuration < _activateHoldDuration)
						{
							SendKeys.Send("{Esc}");
						}
						break;
					case GamepadEventArgs.Button.Y:
						SendKeys.Send("{Backspace}");
						break;
					case GamepadEventArgs.Button.Start:
						SendKeys.Send(" ");
						break;
				}

				_timeSinceLastInput.Restart();
			}
		}
		/// <summary>
		/// Whichever shoulder event is handled second sees both durations past the threshold and
		/// toggles. For example, left at 2.1 and right at 2.05 trigger one toggle with sound and
		/// events.
		/// </summary>
		private void OnHeld(object sender, GamepadEventArgs e)
		{
			switch (e.InputButton)
			{
				case GamepadEventArgs.Button.LeftButton:
					_holdLeftButton = (float)e.HeldDuration;
					if (!_activateSwitched && _holdLeftButton > _activateHoldDuration && _holdRightButton > _activateHoldDuration)
					{
						ChangeActiveState(true, true);
						_activateSwitched = true;
						_holdLeftButton = 0.0f;
						_holdRightButton = 0.0f;
					}
					_timeSinceLastInput.Restart();
					break;
				case GamepadEventArgs.Button.RightButton:
					_holdRightButton = (float)e.HeldDuration;
					if (!_activateSwitched && _holdLeftButton > _activateHoldDuration && _holdRightButton > _activateHoldDuration)
					{
						ChangeActiveState(true, true);
						_activateSwitched = true;
						_holdLeftButton = 0.0f;
						_holdRightButton = 0.0f;
					}
					_timeSinceLastInput.Restart();
					break;
			}

			if (RemoteEnabled)
			{
				switch (e.InputButton)
				{
					case GamepadEventArgs.Button.LeftStick:
						// RangeY is subtracted because screen Y grows downward, matching the D-pad
						// mapping where positive RangeY sends Up. For example, RangeX 0.5 with
						// speed 10 moves 5 pixels per held event.
						this._mouseX += e.RangeX * AppSettings.GetInstance().MouseSpeedLeft;
						this._mouseY -= e.RangeY * AppSettings.GetInstance().MouseSpeedLeft;
						Cursor.Position = new Point((int)Math.Round(this._mouseX),(int)Math.Round(this._mouseY));
						break;
					case GamepadEventArgs.Button.RightStick:
						this._mouseX += e.RangeX * AppSettings.GetInstance().MouseSpeedRight;
						this._mouseY -= e.RangeY * AppSettings.GetInstance().MouseSpeedRight;
						Cursor.Position = new Point((int)Math.Round(this._mouseX), (int)Math.Round(this._mouseY));
						break;
					// Triggers scroll again on every held event, in addition to the scroll sent on
					// the initial press.
					case GamepadEventArgs.Button.RightTrigger:
						this.PerformWheelScroll(AppSettings.GetInstance().ScrollSpeed);
						break;
					case GamepadEventArgs.Button.LeftTrigger:
						this.PerformWheelScroll(-AppSettings.GetInstance().ScrollSpeed);
						break;
					default:
						break;
				}

				_timeSinceLastInput.Restart();
			}
        }

		private void OnPressed(object sender, GamepadEventArgs e)
		{
			// The float position is resynced from the real cursor on any button press, so physical
			// mouse moves made between presses are kept.
			this._mouseX = Control.MousePosition.X;
			this._mouseY = Control.MousePosition.Y;
			if (RemoteEnabled)
			{
				switch (e.InputButton)
				{
					case GamepadEventArgs.Button.A:
						this.PerformLeftMouseDown();
						break;
					case GamepadEventArgs.Button.B:
						this.PerformRightMouseDown();
						break;
					case GamepadEventArgs.Button.X:
						this.PerformWheelButtonDown();
						break;
					case GamepadEventArgs.Button.RightTrigger:
						this.PerformWheelScroll(AppSettings.GetInstance().ScrollSpeed);
						break;
					case GamepadEventArgs.Button.LeftTrigger:
						this.PerformWheelScroll(-AppSettings.GetInstance().ScrollSpeed);
						break;
					// A diagonal sends two keys. For example, RangeX -1 with RangeY 1 sends Left
					// and then Up.
					case GamepadEventArgs.Button.DPad:
						if (e.RangeX < 0) SendKeys.Send("{Left}");
						if (e.RangeX > 0) SendKeys.Send("{Right}");
						if (e.RangeY < 0) SendKeys.Send("{Down}");
						if (e.RangeY > 0) SendKeys.Send("{Up}");
						break;
				}

				_timeSinceLastInput.Restart();
			}
		}

		// Simulate a single, left mouse down event
		private void PerformLeftMouseDown()
		{
			// Zero dx and dy without a move flag clicks at the current cursor position.
			MainForm.mouse_event(MainForm.MOUSEEVENTF_LEFTDOWN, 0, 0, 0, IntPtr.Zero);
		}
		// Simulate a single, left mouse up event
		private void PerformLeftMouseUp()
		{
			MainForm.mouse_event(MainForm.MOUSEEVENTF_LEFTUP, 0, 0, 0, IntPtr.Zero);
		}

		// Simulate a single, right mouse down event
		private void PerformRightMouseDown()
		{
			MainForm.mouse_event(MainForm.MOUSEEVENTF_RIGHTDOWN, 0, 0, 0, IntPtr.Zero);
		}
		// Simulate a single, right mouse up event
		private void PerformRightMouseUp()
		{
			MainForm.mouse_event(MainForm.MOUSEEVENTF_RIGHTUP, 0, 0, 0, IntPtr.Zero);
		}

		// Simulate a single, wheel button down event
		private void PerformWheelButtonDown()
		{
			MainForm.mouse_event(MainForm.MOUSEEVENTF_WHEELDOWN, 0, 0, 0, IntPtr.Zero);
		}
		// Simulate a single, wheel button up event event
		private void PerformWheelButtonUp()
		{
			MainForm.mouse_event(MainForm.MOUSEEVENTF_WHEELUP, 0, 0, 0, IntPtr.Zero);
		}

		// Simulate a single, wheel scroll event
		private void PerformWheelScroll(int value)
		{
			// Casting a negative int to uint keeps its bit pattern, so user32 reads it as a
			// backward scroll.
			MainForm.mouse_event(MainForm.MOUSEEVENTF_WHEEL, 0, 0, (uint)value, IntPtr.Zero);
		}

		protected override void WndProc(ref Message m)
		{
			// On message 0x0219 the input manager rescans its devices. Every message still goes on
			// to base.WndProc.
			if (m.Msg == 0x0219)
			{
				InputManager.GetInstance().CheckDevices();
			}

			base.WndProc(ref m);
		}

		[DllImport("user32.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
		public static extern void mouse_event(uint dwFlags,  uint dx,  uint dy, uint cButtons, IntPtr dwExtraInfo);

		// Launch the on screen keyboard
		public static void LaunchOsk()
		{
			// A failure to start the process is written to the console and not rethrown.
			try
			{
				System.Diagnostics.Process.Start("osk.exe");
			}
			catch (Exception error)
			{
				System.Console.WriteLine("[Error]" + error);
			}
		}
		[DllImport( "Kernel32.dll" )]
		public static extern bool Beep( uint frequency, uint duration );

		#endregion Private Methods 
		#region Protected Methods (2) 

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				// _icon is not added to components, so it is disposed here separately.
				_icon.Dispose();
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Text = "MainForm";
		}
		#endregion Protected Methods 

		#region Settings Event Handler

		private void OnSettingsActivated(object sender, EventArgs args)
		{
			ChangeActiveStateBySettings(true);
		}

		private void OnSettingsDeactivated(object sender, EventArgs args)
		{
			ChangeActiveStateBySettings(false);
		}

		/// <summary>
		/// Marshals onto the form's thread with Invoke when called from another thread. Either path
		/// flips the state without sound or events.
		/// </summary>
		private void ChangeActiveStateBySettings(bool nowActive)
		{
			if (InvokeRequired)
			{
				Invoke(new MethodInvoker(() => ChangeActiveState(false, false)));
			}
			else
			{
				ChangeActiveState(false, false);
			}
		}

		#endregion

		#region Menu Event Handler

		protected override void OnLoad(EventArgs e)
		{
			// Keeps the form itself hidden and out of the taskbar, so only the tray icon is
			// visible.
			Visible = false;
			ShowInTaskbar = false;
			base.OnLoad(e);
		}

		private void OnMenuExit(object sender, EventArgs e)
		{
			Application.Exit();
		}

		private void OnMenuChangeActiveState(object sender, EventArgs e)
		{
			// The menu toggle is silent but raises events, so listeners such as Settings learn of
			// the change.
			ChangeActiveState(false, true);
		}

		private void OnMenuSettings(object sender, EventArgs e)
		{
			Settings.CreateAndShowThreaded();
		}

		private void OnMenuAbout(object sender, EventArgs e)
		{
			About.CreateAndShowThreaded();
		}

		#endregion
	}
}
