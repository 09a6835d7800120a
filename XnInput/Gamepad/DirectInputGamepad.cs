/*
 * Wraps one DirectInput joystick and turns its polled state into Pressed, Held and Released
 * gamepad events for one player. Create opens the device. Connect sets axis ranges, acquires the
 * device, loads the mapping for its product name and takes a first state snapshot; CheckForInput
 * must then be called each frame with the elapsed time. Each frame compares the previous snapshot
 * with a fresh one for every mapped button, hat, trigger and stick, raising events through the
 * InputManager singleton and keeping per-control held durations. FindControlElement scans a state
 * for a currently active raw control and returns it under the Unknown name.
 */
using System;
using SlimDX.DirectInput;
using SlimDX;

namespace XnInput.Gamepad
{
	public class DirectInputGamepad
	{
		public Guid Identifier { get; private set; }
		internal Joystick JoyStick { get; private set; }

		/// <summary>
		/// _OldState is the snapshot from the last successful poll; each Evaluate method compares
		/// it with the new one.
		/// </summary>
		PlayerIndex _Player;
		JoystickState _OldState;

		/// <summary>
		/// Held-duration counters indexed by raw button, hat or axis number; Connect sizes them.
		/// </summary>
		double[] _ButtonHeldDuration;
		double[] _PoVHeldDuration;
		double[] _AxisHeldDuration;
		float _RumbleDuration;

		private Configuartion _controlConfig;

		public DirectInputGamepad()
		{
		}

		/// <summary>
		/// Returns null when the Joystick cannot be constructed, after logging the exception, so
		/// callers must check the result.
		/// </summary>
		public static DirectInputGamepad Create(DeviceInstance directInputDeviceInstance)
		{
			Joystick newJoystick = null;
			try {
				newJoystick = new Joystick(InputManager.GetInstance().DirectInputInterface, directInputDeviceInstance.InstanceGuid);
			} catch (Exception ex) {
				Console.WriteLine("[Error][InputManager] " + ex.ToString());
				newJoystick = null;
			}

			if (newJoystick == null)
				return null;

			DirectInputGamepad newGamepad = new DirectInputGamepad();
			newGamepad.Identifier = directInputDeviceInstance.InstanceGuid;
			newGamepad.JoyStick = newJoystick;
			return newGamepad;
		}

		public void Connect(PlayerIndex index)
		{
			// Sets every axis to a -1000 to 1000 range before acquiring. GetAxisValue's 0.001
			// scale relies on this range to map positions onto -1 to 1.
			foreach (DeviceObjectInstance f in JoyStick.GetObjects()) {
				if ((f.ObjectType & ObjectDeviceType.Axis) != 0) {
					JoyStick.GetObjectPropertiesById((int)f.ObjectType).SetRange(-1000, 1000);
				}
			}
			JoyStick.Acquire();

			// Load controls configuration for certain device (by name of device)
			_controlConfig = Configuartion.LoadSettings(JoyStick.Information.ProductName);

			_Player = index;
			// These arrays get one slot beyond the reported counts. The axis array has 7 slots so
			// that axis numbers 1 to 6 index it directly.
			_ButtonHeldDuration = new double[JoyStick.Capabilities.ButtonCount + 1];
			_PoVHeldDuration = new double[JoyStick.Capabilities.PovCount + 1];
			_AxisHeldDuration = new double[7];
			// Taking a snapshot here means the first CheckForInput compares against a real state
			// rather than null.
			_OldState = JoyStick.GetCurrentState();

			Console.WriteLine("Gamepad connected. (" + _Player.ToString() + ") (" + JoyStick.Information.InstanceName + ")");
			InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Connection, new InputDeviceConnectivityArgs(_Player, JoyStick.Information.InstanceName, true));
		}

		public void Disconnect()
		{
			Console.WriteLine("Gamepad disconnected. (" + _Player.ToString() + ") (" + JoyStick.Information.InstanceName + ")");
			InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Connection, new InputDeviceConnectivityArgs(_Player, JoyStick.Information.InstanceName, false));

			JoyStick.Unacquire();
			JoyStick.Dispose();
		}

		/// <summary>
		/// When polling fails this returns without touching _OldState, so the next successful frame
		/// is compared with the last good snapshot.
		/// </summary>
		public void CheckForInput(double elapsedTime)
		{
			var newState = GetCurrentState();

			if (newState == null)
				return;

			foreach (var button in _controlConfig.Buttons)
				this.EvaluateButton(button, _OldState, newState, elapsedTime);
			
			// PoV
			foreach (var pov in _controlConfig.PoVs)
				this.EvaluatePoV(pov, _OldState, newState, elapsedTime);

			// Trigger
			foreach (var trigger in _controlConfig.Triggers)
				this.EvaluateTrigger(trigger, _OldState, newState, elapsedTime);
			
			// Sticks
			foreach (var stick in _controlConfig.Sticks)
				this.EvaluateStick(stick, _OldState, newState, elapsedTime);

			// The snapshot is replaced only after all controls are evaluated, so every comparison
			// within a frame uses the same old state.
			_OldState = newState;
		}

		public void Rumble(float leftMotor, float rightMotor, double duration)
		{
		}

		private JoystickState GetCurrentState()
		{
			// Acquires the device on every call, so a device that lost acquisition is picked up
			// again. A failed Acquire, Poll or read, or any exception, yields null.
			JoystickState state = null;
			try {
				Result result = JoyStick.Acquire();
				if (result.IsFailure) {
					return null;
				}
				result = JoyStick.Poll();
				if (result.IsFailure) {
					return null;
				}
				state = JoyStick.GetCurrentState();
				if (Result.Last.IsFailure) {
					return null;
				}
			} catch (Exception) {
				return null;
			}
			return state;
		}

		private void EvaluateButton(Gamepad.Configuartion.ControlButton button, JoystickState oldState, JoystickState newState, double elapsedTime)
		{
			int buttonNum = button.Number;
			bool stateOld = oldState.IsPressed(buttonNum);
			bool stateNow = newState.IsPressed(buttonNum);

			// Button and event is pressed
			if (!stateOld && stateNow) {
				// The duration restarts at 0 on a press and grows by elapsedTime while held. The
				// Released event reports the total, including the final frame.
				_ButtonHeldDuration[buttonNum] = 0;
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Pressed, new GamepadEventArgs(_Player, button.Name, new Vector2(1, 0), _ButtonHeldDuration[buttonNum]));
			}
				// Button is still pressed
			else if (stateOld && stateNow) {
				_ButtonHeldDuration[buttonNum] += elapsedTime;
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Held, new GamepadEventArgs(_Player, button.Name, new Vector2(1, 0), _ButtonHeldDuration[buttonNum]));
			}
				// Button is released, event is released
			else if (stateOld && !stateNow) {
				_ButtonHeldDuration[buttonNum] += elapsedTime;
				// Released carries a zero vector, while Pressed and Held carry (1, 0).
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Released, new GamepadEventArgs(_Player, button.Name, Vector2.Zero, _ButtonHeldDuration[buttonNum]));
			}

		}

		private void EvaluatePoV(Gamepad.Configuartion.ControlCross pov, JoystickState oldState, JoystickState newState, double elapsedTime)
		{
			int povNum = pov.Number;
			// Hat values are in hundredths of a degree clockwise from up, and -1 means centred.
			int stateOldPoVControllers = oldState.GetPointOfViewControllers()[povNum];
			int stateNowPoVControllers = newState.GetPointOfViewControllers()[povNum];
			bool stateOldPoV = stateOldPoVControllers != -1;
			bool stateNowPoV = stateNowPoVControllers != -1;

			Vector2 povVector = Vector2.Zero;
			if (stateNowPoV) {
				// Only the eight exact 45-degree steps map to a vector. For example, 9000 gives
				// (1, 0), while an angle such as 1000 leaves the zero vector yet still counts as
				// pressed.
				if (stateNowPoVControllers == 0)
					povVector = new Vector2(0, 1);
				else if (stateNowPoVControllers == 4500)
					povVector = new Vector2(1, 1);
				else if (stateNowPoVControllers == 9000)
					povVector = new Vector2(1, 0);
				else if (stateNowPoVControllers == 13500)
					povVector = new Vector2(1, -1);
				else if (stateNowPoVControllers == 18000)
					povVector = new Vector2(0, -1);
				else if (stateNowPoVControllers == 22500)
					povVector = new Vector2(-1, -1);
				else if (stateNowPoVControllers == 27000)
					povVector = new Vector2(-1, 0);
				else if (stateNowPoVControllers == 31500)
					povVector = new Vector2(-1, 1);
			}

			//Pressed PoV
			if (!stateOldPoV && stateNowPoV) {
				_PoVHeldDuration[povNum] = 0;
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Pressed, new GamepadEventArgs(_Player, pov.Name, povVector, _PoVHeldDuration[povNum]));
			} else if (stateOldPoV && stateNowPoV) {
				_PoVHeldDuration[povNum] += elapsedTime;
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Held, new GamepadEventArgs(_Player, pov.Name, povVector, _PoVHeldDuration[povNum]));
			} else if (stateOldPoV && !stateNowPoV) {
				_PoVHeldDuration[povNum] += elapsedTime;
				// On release the hat is centred, so povVector is still zero here.
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Released, new GamepadEventArgs(_Player, pov.Name, povVector, _PoVHeldDuration[povNum]));
			}
		}

		private void EvaluateTrigger(Gamepad.Configuartion.ControlAnalogue trigger, JoystickState oldState, JoystickState newState, double elapsedTime)
		{
			int axisNum = trigger.AxisNumber;
			float oldStateValue = GetAxisValue(axisNum, oldState);
			float newStateValue = GetAxisValue(axisNum, newState);
			// A trigger counts as pressed only while its axis is past the dead zone on its
			// configured side. Example: with Negative, a value of -0.4 is pressed and 0.4 is not.
			bool stateOld = trigger.AxisDirection == Configuartion.Direction.Positive ? oldStateValue > 0 : oldStateValue < 0;
			bool stateNow = trigger.AxisDirection == Configuartion.Direction.Positive ? newStateValue > 0 : newStateValue < 0;

			if (!stateOld && stateNow) {
				_AxisHeldDuration[axisNum] = 0;
				// The event's X is the magnitude of the axis value, from 0 to 1, and its Y is
				// always 0.
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Pressed, new GamepadEventArgs(_Player, trigger.Name, new Vector2(System.Math.Abs(newStateValue), 0), _AxisHeldDuration[axisNum]));
			} else if (stateOld && stateNow) {
				_AxisHeldDuration[axisNum] += elapsedTime;
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Held, new GamepadEventArgs(_Player, trigger.Name, new Vector2(System.Math.Abs(newStateValue), 0), _AxisHeldDuration[axisNum]));
			} else if (stateOld && !stateNow) {
				_AxisHeldDuration[axisNum] += elapsedTime;
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Released, new GamepadEventArgs(_Player, trigger.Name, new Vector2(System.Math.Abs(newStateValue), 0), _AxisHeldDuration[axisNum]));
			}
		}

		private void EvaluateStick(Gamepad.Configuartion.ControlAnalogueStick stick, JoystickState oldState, JoystickState newState, double elapsedTime)
		{
			int axisHorizontalNum = stick.Right.AxisNumber;
			int axisVerticalNum = stick.Up.AxisNumber;
			float oldStateHorizontalValue = GetAxisValue(axisHorizontalNum, oldState);
			float oldStateVerticalValue = GetAxisValue(axisVerticalNum, oldState);
			float newStateHorizontalValue = GetAxisValue(axisHorizontalNum, newState);
			float newStateVerticalValue = GetAxisValue(axisVerticalNum, newState);

			// The stick is active while either axis is outside the dead zone, so both axes share
			// one Pressed/Held/Released cycle.
			bool stateOldHorizontal = oldStateHorizontalValue != 0;
			bool stateOldVertical = oldStateVerticalValue != 0;
			bool stateNowHorizontal = newStateHorizontalValue != 0;
			bool stateNowVertical = newStateVerticalValue != 0;
			bool stateOld = stateOldHorizontal || stateOldVertical;
			bool stateNow = stateNowHorizontal || stateNowVertical;

			// A Negative direction flips the sign. Example: a vertical value of 0.5 on an axis
			// configured Negative is reported as -0.5.
			float directedHorizontalValue = stick.Right.AxisDirection == Configuartion.Direction.Positive ? newStateHorizontalValue : -newStateHorizontalValue;
			float directedVerticalValue = stick.Up.AxisDirection == Configuartion.Direction.Positive ? newStateVerticalValue : -newStateVerticalValue;

			if (!stateOld && stateNow) {
				_AxisHeldDuration[axisHorizontalNum] = 0;
				_AxisHeldDuration[axisVerticalNum] = 0;
				// The horizontal axis counter is the duration reported; the vertical counter is
				// kept in step with it.
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Pressed, new GamepadEventArgs(_Player, stick.Name, new Vector2(directedHorizontalValue, directedVerticalValue), _AxisHeldDuration[axisHorizontalNum]));
			} else if (stateOld && stateNow) {
				_AxisHeldDuration[axisHorizontalNum] += elapsedTime;
				_AxisHeldDuration[axisVerticalNum] += elapsedTime;
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Held, new GamepadEventArgs(_Player, stick.Name, new Vector2(directedHorizontalValue, directedVerticalValue), _AxisHeldDuration[axisHorizontalNum]));
			} else if (stateOld && !stateNow) {
				_AxisHeldDuration[axisHorizontalNum] += elapsedTime;
				_AxisHeldDuration[axisVerticalNum] += elapsedTime;
				// On release both axes read 0 after the dead zone, so the vector is (0, 0).
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.GamePad, InputManager.InputEventType.Released, new GamepadEventArgs(_Player, stick.Name, new Vector2(directedHorizontalValue, directedVerticalValue), _AxisHeldDuration[axisHorizontalNum]));
			}
		}

		/// <summary>
		/// Reads axis 1 to 6 from the state, scales it from the ±1000 range to 0..1, applies the
		/// InputManager dead zone and stretches the remainder back to 0..1 with the original sign.
		/// Example with a dead zone of 0.2: raw -600 gives 0.6, then (0.6 - 0.2) / 0.8 = 0.5,
		/// returned as -0.5. Raw 150 gives 0.15, which is below 0.2, so it returns 0. Any other
		/// axis number reads 0 and returns 0.
		/// </summary>
		private float GetAxisValue(int axisNumber, JoystickState state)
		{
			// Raw value
			int rawAxisValue = 0;
			switch (axisNumber) {
				case 1: // X
					rawAxisValue = state.X;
					break;
				case 2: // Y
					rawAxisValue = state.Y;
					break;
				case 3: // Z
					rawAxisValue = state.Z;
					break;
				case 4: // RotationX
					rawAxisValue = state.RotationX;
					break;
				case 5: // RotationY
					rawAxisValue = state.RotationY;
					break;
				case 6: // RotationZ
					rawAxisValue = state.RotationZ;
					break;
			}

			// Inner Deadzone
			float innerDeadzone = InputManager.GetInstance().DeadZone;
			float flip = rawAxisValue > 0 ? 1f : -1f;
			float rawShortValue = System.Math.Abs(rawAxisValue) * 0.001f; // [0-1000] -> [0-1]
			if (rawShortValue < innerDeadzone)
				return 0; // Ignore positions within the deadzone
			else
				return ((rawShortValue - innerDeadzone) / (1 - innerDeadzone)) * flip;
		}

		// Returns type and number and direction of first found control
		public InputManager.FoundControlElement FindControlElement()
		{
			// Checks buttons first, then hats, then axes, and fills in only the first kind found.
			// Null means either the poll failed or nothing is active.
			JoystickState state = GetCurrentState();
			if (state == null)
				return null;

			InputManager.FoundControlElement found = new InputManager.FoundControlElement();
			found.Player = _Player;

			Configuartion.ControlButton fButton = FindControlButton(state);
			if (fButton != null) {
				found.Button = fButton;
				return found;
			}

			Configuartion.ControlCross fCross = FindControlCross(state);
			if (fCross != null) {
				found.Cross = fCross;
				return found;
			}

			Configuartion.ControlAnalogue fAxis = FindControlAnalogue(state);
			if (fAxis != null) {
				found.Axis = fAxis;
				return found;
			}
			return null;
		}

		// Returns configuration for any first pressed button
		private Configuartion.ControlButton FindControlButton(JoystickState state)
		{
			// Scans upward from button 0 and returns the lowest-numbered pressed button.
			for (int buttonI = 0; buttonI < JoyStick.Capabilities.ButtonCount; buttonI++) {
				if (state.IsPressed(buttonI))
					return new Configuartion.ControlButton(Configuartion.ControlName.Unknown, buttonI);
			}

			return null;
		}

		// Returns configuration for any non-rest PoV
		private Configuartion.ControlCross FindControlCross(JoystickState state)
		{
			int[] povControllers = state.GetPointOfViewControllers();
			for (int i = 0; i < povControllers.Length; i++) {
				if (povControllers[i] != -1)
					return new Configuartion.ControlCross(Configuartion.ControlName.Unknown, i);
			}

			return null;
		}

		/// <summary>
		/// Picks the axis with the largest dead-zone-adjusted magnitude. Ties keep the lower axis
		/// number because the comparison is strict. Null means every axis is inside the dead zone,
		/// and the returned direction records the sign of the winning axis.
		/// </summary>
		private Configuartion.ControlAnalogue FindControlAnalogue(JoystickState state)
		{
			float maxValue = 0;
			int maxAxis = -1;

			for (int axisI = 1; axisI <= 6; axisI++) {
				float rawValue = System.Math.Abs(GetAxisValue(axisI, state));
				if (rawValue > maxValue) {
					maxValue = rawValue;
					maxAxis = axisI;
				}
			}

			if (maxAxis == -1)
				return null;

			return new Configuartion.ControlAnalogue(Configuartion.ControlName.Unknown, maxAxis, GetAxisValue(maxAxis, state) > 0 ? Configuartion.Direction.Positive : Configuartion.Direction.Negative);
		}
	}
}
