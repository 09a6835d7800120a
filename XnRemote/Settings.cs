/*
 * Builds the settings dialog in code from the current AppSettings values, MainForm.RemoteEnabled
 * and AutoStarter.IsEnabled. Save writes the edited values back, saves them, switches the start
 * with the system only if it changed, and closes. The handlers on MainForm's static events are
 * attached in OnLoad and removed in OnFormClosed, so those events no longer reach a closed window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace XnRemote
{
	/// <summary>
	/// Shows and switches the remote state, and edits the settings and the start with the system.
	/// It runs on its own thread, so the state reaches MainForm through the static events and comes
	/// back from MainForm's events by BeginInvoke.
	/// </summary>
	public class Settings : System.Windows.Forms.Form
	{
		#region Fields

		private CheckBox _remoteActive;
		private CheckBox _activateOnStart;
		private NumericUpDown _mouseSpeedLeft;
		private NumericUpDown _mouseSpeedRight;
		private NumericUpDown _scrollSpeed;
		private CheckBox _startWithSystem;

		// Set while the check box follows MainForm, so that the change is not sent back to it.
		private bool _followingMainForm;

		#endregion Fields

		#region Events

		public static event EventHandler OnToolActivated;
		public static event EventHandler OnToolDeactivated;

		#endregion Events

		#region Constructors

		public Settings()
		{
			AppSettings settings = AppSettings.GetInstance();
			Text = "XnRemote Settings";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(292, 224);

			// Read once here; later changes reach the box only through OnMainFormStateChanged.
			_remoteActive = AddCheckBox("Remote active", 12, MainForm.RemoteEnabled);
			_activateOnStart = AddCheckBox("Activate on start", 40, settings.ActivateOnStart);
			_mouseSpeedLeft = AddNumber("Left stick mouse speed", 70, 1, (decimal)settings.MouseSpeedLeft);
			_mouseSpeedRight = AddNumber("Right stick mouse speed", 100, 1, (decimal)settings.MouseSpeedRight);
			_scrollSpeed = AddNumber("Scroll speed", 130, 0, settings.ScrollSpeed);
			_startWithSystem = AddCheckBox("Start with the system", 160, AutoStarter.IsEnabled);

			Button save = new Button();
			save.Text = "Save";
			save.SetBounds(205, 190, 75, 26);
			save.Click += OnSave;
			Controls.Add(save);
			AcceptButton = save;

			// Attached after the initial Checked values are set, so building the window raises
			// neither static event.
			_remoteActive.CheckedChanged += OnRemoteActiveChanged;
		}

		#endregion Constructors

		#region Methods

		public static void CreateAndShowThreaded()
		{
			Program.RunOnOwnThread(() => new Settings());
		}

		private CheckBox AddCheckBox(string text, int top, bool isChecked)
		{
			CheckBox checkBox = new CheckBox();
			checkBox.Text = text;
			checkBox.Checked = isChecked;
			checkBox.SetBounds(12, top, 268, 24);
			Controls.Add(checkBox);
			return checkBox;
		}

		private NumericUpDown AddNumber(string text, int top, int decimalPlaces, decimal value)
		{
			Label label = new Label();
			label.Text = text;
			label.SetBounds(12, top + 3, 170, 20);
			NumericUpDown number = new NumericUpDown();
			number.DecimalPlaces = decimalPlaces;
			// Set before Value, because Value must lie between Minimum and Maximum; a scroll speed
			// of 120 would exceed the default Maximum of 100 and throw.
			number.Maximum = 10000;
			number.Value = value;
			number.SetBounds(190, top, 90, 24);
			Controls.Add(label);
			Controls.Add(number);
			return number;
		}

		private void OnSave(object sender, EventArgs e)
		{
			AppSettings settings = AppSettings.GetInstance();
			settings.ActivateOnStart = _activateOnStart.Checked;
			settings.MouseSpeedLeft = (float)_mouseSpeedLeft.Value;
			settings.MouseSpeedRight = (float)_mouseSpeedRight.Value;
			settings.ScrollSpeed = (int)_scrollSpeed.Value;
			settings.SaveSettings();

			// Enable or Disable is called only when the box differs from the current state.
			if (_startWithSystem.Checked && !AutoStarter.IsEnabled)
			{
				AutoStarter.Enable();
			}
			else if (!_startWithSystem.Checked && AutoStarter.IsEnabled)
			{
				AutoStarter.Disable();
			}
			Close();
		}

		#endregion Methods

		#region Remote State

		private void OnRemoteActiveChanged(object sender, EventArgs e)
		{
			if (_followingMainForm)
			{
				return;
			}
			// Each event is checked for subscribers, because invoking one that has none would
			// throw.
			if (_remoteActive.Checked && OnToolActivated != null)
			{
				OnToolActivated(this, EventArgs.Empty);
			}
			if (!_remoteActive.Checked && OnToolDeactivated != null)
			{
				OnToolDeactivated(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// MainForm's events come from its own thread, and the window may be closing by then.
		/// </summary>
		private void OnMainFormStateChanged(object sender, EventArgs e)
		{
			// BeginInvoke needs a window handle, so nothing is queued before the handle exists or
			// after disposal.
			if (!IsHandleCreated || IsDisposed)
			{
				return;
			}
			BeginInvoke(new MethodInvoker(() =>
			{
				// Setting Checked raises CheckedChanged at once on this thread when the value
				// differs, so the flag is up for exactly that call.
				_followingMainForm = true;
				_remoteActive.Checked = MainForm.RemoteEnabled;
				_followingMainForm = false;
			}));
		}

		protected override void OnLoad(EventArgs e)
		{
			// Attached in OnLoad, when the handle exists, so OnMainFormStateChanged can marshal to
			// this thread.
			MainForm.OnToolActivated += OnMainFormStateChanged;
			MainForm.OnToolDeactivated += OnMainFormStateChanged;
			base.OnLoad(e);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// Detached so that the static events no longer hold this closed form or call into it.
			MainForm.OnToolActivated -= OnMainFormStateChanged;
			MainForm.OnToolDeactivated -= OnMainFormStateChanged;
			base.OnFormClosed(e);
		}

		#endregion Remote State
	}
}
