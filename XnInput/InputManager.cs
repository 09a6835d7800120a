using System;
using System.Collections.Generic;
using System.Windows.Forms;
using XnInput.Gamepad;
using static XnInput.Gamepad.Configuartion;
using XnInput.Keyboards;
using SlimDX.DirectInput;
using DeviceType=SlimDX.DirectInput.DeviceType;

namespace XnInput
{
    /// <summary>
    /// This enum defines the player slots a gamepad can be assigned to.
    /// </summary>
    public enum PlayerIndex
    {
        /// <summary>Player one</summary>
        PlayerOne,
        /// <summary>Player two</summary>
        PlayerTwo,
        /// <summary>Player three</summary>
        PlayerThree,
        /// <summary>Player four</summary>
        PlayerFour,
        /// <summary>None</summary>
        None,
        /// <summary>All</summary>
        All
    }

    public class InputManager
    {
        public class FoundControlElement
        {
            public PlayerIndex Player;
            public ControlButton Button;
            public ControlCross Cross;
            public ControlAnalogue Axis;

            /// <summary>
            /// Player starts as None and every element is null until a pad fills one in.
            /// </summary>
            public FoundControlElement()
            {
                Player = PlayerIndex.None;
                Button = null;
                Cross = null;
                Axis = null;
            }
        }

        public enum InputDeviceType
        {
            GamePad,
            Keyboard
        }

        public enum InputEventType
        {
            Connection,
            Pressed,
            Held,
            Released,
            Invalid
        }

        /// <summary>
        /// The dead zone property defines how much of a signal must be returned by the analogue
        /// controllers before we react to it. It is set to 0.2 when the instance is created.
        /// </summary>
        public float DeadZone
        {
            get;
            set;
        }

        /// <summary>
        /// The events are static, so subscriptions outlive DisposeInstance and carry over to a new
        /// instance.
        /// </summary>
        public static event EventHandler<InputDeviceConnectivityArgs> OnGamepadConnectivityChanged;
        public static event EventHandler<GamepadEventArgs> OnPressed;
        public static event EventHandler<GamepadEventArgs> OnHeld;
        public static event EventHandler<GamepadEventArgs> OnReleased;

        public static event EventHandler<InputDeviceConnectivityArgs> OnKeyboardConnectivityChanged;
        public static event EventHandler<KeyboardEventArgs> OnKeyboardPressed;
        public static event EventHandler<KeyboardEventArgs> OnKeyboardHeld;
        public static event EventHandler<KeyboardEventArgs> OnKeyboardReleased;


        private DirectInputGamepad[] _GamePads;
        private RawInputKeyboard _Keyboard;

        #region Static and private members the singleton

        internal DirectInput DirectInputInterface;

        static InputManager _instance;

        /// <summary>
        /// Only one instance may exist. A second call throws until DisposeInstance has cleared it.
        /// </summary>
        public static InputManager CreateInstance(IntPtr p)
        {
            if (null != _instance)
            {
                throw new Exception("[Error] InputManager Instance already created.");
            }
            _instance = new InputManager();

            // The window handle is stored before CheckDevices runs, so the pads created there can
            // see it.
            ContextSettings.ApplicationHandle = p;
            _instance.CheckDevices();

            // New instances start with a dead zone of 0.2.
            _instance.DeadZone = 0.2f;
            _instance._Keyboard = new RawInputKeyboard();
            _instance._Keyboard.Connect();
            
            return _instance;
        }

        public static void DisposeInstance()
        {
            // The keyboard and pads are disconnected before the DirectInput interface is disposed.
            // Clearing _instance afterwards allows CreateInstance to be called again.
            _instance._Keyboard.Disconnect();

            foreach(DirectInputGamepad gp in _instance._GamePads)
                if(gp != null)
                    gp.Disconnect();

            _instance.DirectInputInterface.Dispose();
            _instance = null;
        }

        /// <summary>
        /// Gets the instance of the input manager
        /// </summary>
        /// <returns></returns>
        public static InputManager GetInstance()
        {
            if (null == _instance)
            {
                throw new Exception("[Error] InputManager Instance not created.");
            }
            return _instance;
        }

        /// <summary>
        /// Four slots, indexed by PlayerOne through PlayerFour (0 to 3).
        /// </summary>
        private InputManager()
        {
            DirectInputInterface = new DirectInput();
            _GamePads = new DirectInputGamepad[4];
        }

        #endregion

        /// <summary>
        /// Refreshes the state of all the game pads that are currently connected.
        /// </summary>
        public void Update(double elapsedTime)
        {
            // Empty slots are skipped. The keyboard is polled after every pad on each update.
            for (int i = 0; i < 4; ++i)
            {
                if (null == _GamePads[i])
                {
                    continue;
                }
                _GamePads[i].CheckForInput(elapsedTime);
            }

            _Keyboard.CheckForInput();
        }

        /// <summary>
        /// Returns the element reported by the first pad in slot order that finds one, or null when
        /// none does.
        /// </summary>
        public FoundControlElement FindControl()
        {
            FoundControlElement e = null;
            for (int i = 0; i < 4; ++i)
            {
                if (null == _GamePads[i])
                {
                    continue;
                }

                e = _GamePads[i].FindControlElement();

                if (null != e)
                {
                    return e;
                }
            }

            return null;
        }

        /// <summary>
        /// Requests a vibration of the gamepad; vibration is not supported through DirectInput, so nothing happens.
        /// </summary>
        /// <param name="player">The player to receive the vibration</param>
        /// <param name="leftMotor">The left motor [0, 1]</param>
        /// <param name="rightMotor">The right motor [0, 1]</param>
        /// <param name="duration">The duration of the vibration in seconds</param>
        public void Rumble(PlayerIndex player, float leftMotor, float rightMotor, double duration)
        {
            // Does nothing beyond the connection check.
            if (!IsConnected(player))
            {
                return;
            }

            // no rumble support in Dinput
        }

        /// <summary>
        /// Requests a vibration of all gamepad slots
        /// </summary>
        /// <param name="leftMotor">The left motor [0, 1]</param>
        /// <param name="rightMotor">The right motor [0, 1]</param>
        /// <param name="duration">The duration of the vibration in seconds</param>
        public void Rumble(float leftMotor, float rightMotor, double duration)
        {
            // Covers slots 0 to 3 only. None and All are never passed.
            for (int i = 0; i < 4; ++i)
            {
                Rumble((PlayerIndex)i, leftMotor, rightMotor, duration);
            }
        }

        /// <summary>
        /// Is the player's gamepad plugged in?
        /// </summary>
        /// <param name="p">The player index to check for</param>
        /// <returns>True if the gamepad is plugged in</returns>
        public bool IsConnected(PlayerIndex p)
        {
            // Meant for PlayerOne through PlayerFour, because the value is used directly as an
            // array index.
            return null != _GamePads[(int)p];
        }

        /// <summary>
        /// Rebuilds the four slots from the attached game controllers. Pads still attached keep
        /// their slot, pads no longer attached are disconnected, and new pads take the lowest free
        /// slot.
        /// </summary>
        public void CheckDevices()
        {
            bool[] used = new bool[4];

            // AttachedOnly limits the list to controllers plugged in right now. Anything missing
            // from it is treated as unplugged.
            IList<DeviceInstance> devices = DirectInputInterface.GetDevices(DeviceClass.GameController, DeviceEnumerationFlags.AttachedOnly);

            // find out which ones are considered "used" by slots that haven't been disconnected that might be disconnected
            foreach (DeviceInstance deviceInstance in devices)
            {
                for (int i = 0; i < 4; ++i)
                {
                    // Devices are matched by InstanceGuid, so two controllers of the same product
                    // are told apart.
                    if (_GamePads[i] != null && _GamePads[i].Identifier == deviceInstance.InstanceGuid)
                    {
                        used[i] = true;
                    }
                }
            }
            // disconnect devices which are in used slots but aren't actually in the found devices
            for (int i = 0; i < 4; ++i)
            {
                // A slot that holds a pad whose InstanceGuid is not in the attached list is cleared
                // here. This has to happen before new pads are assigned, so the freed slot can be
                // reused in the same pass.
                if (!used[i] && _GamePads[i] != null)
                {
                    // if this instance was in a slot but no longer in the connected devices, remove it
                    _GamePads[i].Disconnect();
                    _GamePads[i] = null;
                    used[i] = false;
                }
            }

            foreach (DeviceInstance deviceInstance in devices)
            {
                // attempt to add all the game controllers that weren't already added
                bool found = true;

                // skip the ones that are already here
                for (int j = 0; j < 4; ++j)
                {
                    // A device whose InstanceGuid already sits in a slot is skipped.
                    if (_GamePads[j] != null && _GamePads[j].Identifier == deviceInstance.InstanceGuid)
                    {
                        found = false;
                        break;
                    }
                }
                if (!found)
                {
                    continue;
                }

                // The first unused slot is chosen, so new pads fill the lowest player index
                // available.
                int slot = -1;
                for (int j = 0; j < 4; ++j)
                {
                    if (!used[j])
                    {
                        slot = j;
                        break;
                    }
                }
                // With all four slots taken, the rest of the attached devices are left unassigned
                // until a later call frees a slot.
                if (slot < 0)
                {
                    // no more room try to add any more
                    break;
                }

                DirectInputGamepad gamepad = DirectInputGamepad.Create(deviceInstance);
                // When Create returns null the device is skipped, and the slot stays free for the
                // next device in the list.
                if (null != gamepad)
                {
                    _GamePads[slot] = gamepad;
                    used[slot] = true;

                    // The slot number is cast straight to PlayerIndex, so slot 0 becomes PlayerOne
                    // and slot 3 becomes PlayerFour.
                    gamepad.Connect((PlayerIndex)slot);
                }
            }
        }

        /// <summary>
        /// The args must be of the type that matches the device and kind, for example
        /// InputDeviceConnectivityArgs for Connection, or the cast throws. Invalid and other kinds
        /// raise nothing.
        /// </summary>
        internal void RaiseInputEvent(InputDeviceType device, InputEventType kind, EventArgs args)
        {
            switch (device)
            {
                case InputDeviceType.GamePad:
                    switch (kind)
                    {
                        case InputEventType.Connection: if (OnGamepadConnectivityChanged != null) OnGamepadConnectivityChanged(this, (InputDeviceConnectivityArgs)args); break;
                        case InputEventType.Pressed:    if (OnPressed != null) OnPressed(this, (GamepadEventArgs)args); break;
                        case InputEventType.Held:       if (OnHeld != null) OnHeld(this, (GamepadEventArgs)args); break;
                        case InputEventType.Released:   if (OnReleased != null) OnReleased(this, (GamepadEventArgs)args); break;
                    }
                    break;
                case InputDeviceType.Keyboard:
                    switch (kind)
                    {
                        case InputEventType.Connection: if (OnKeyboardConnectivityChanged != null) OnKeyboardConnectivityChanged(this, (InputDeviceConnectivityArgs)args); break;
                        case InputEventType.Pressed:    if (OnKeyboardPressed != null) OnKeyboardPressed(this, (KeyboardEventArgs)args); break;
                        case InputEventType.Held:       if (OnKeyboardHeld != null) OnKeyboardHeld(this, (KeyboardEventArgs)args); break;
                        case InputEventType.Released:   if (OnKeyboardReleased != null) OnKeyboardReleased(this, (KeyboardEventArgs)args); break;
                    }
                    break;
            }
        }
    }
}
