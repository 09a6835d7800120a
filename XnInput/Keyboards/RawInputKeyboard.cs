/*
 * Turns raw-input keyboard messages into Pressed, Released and Held keyboard events. The
 * KeyboardInput callback tracks each key's down state and its press time on a stopwatch, and
 * queues Pressed and Released events. CheckForInput, called each frame after Connect, raises the
 * queued events in arrival order and then one Held event for every key still down. The modifier
 * flags on each event are read from the same down-state table.
 */
using System;
using System.Collections.Generic;
using SlimDX.RawInput;
using System.Windows.Forms;
using System.Diagnostics;

namespace XnInput.Keyboards
{
	public class RawInputKeyboard
	{
		/// <summary>
		/// Pairs an event type with its arguments so the callback can leave the raising of events
		/// to CheckForInput.
		/// </summary>
		struct QueuedEvent
		{
			public InputManager.InputEventType Type;
			public KeyboardEventArgs Event;

			public QueuedEvent(InputManager.InputEventType type, KeyboardEventArgs eventArgs)
			{
				this.Type = type;
				this.Event = eventArgs;
			}
		}

		private Stopwatch _Watch;
		private Queue<QueuedEvent> _BufferedEvents;

		/// <summary>
		/// _Pressed and _PressedTime always gain keys together through InitKey; press times are
		/// stopwatch milliseconds.
		/// </summary>
		private Dictionary<Keys, bool> _Pressed;
		private Dictionary<Keys, long> _PressedTime;

		public RawInputKeyboard()
		{
			_Watch = new Stopwatch();
			_BufferedEvents = new Queue<QueuedEvent>();

			_Pressed = new Dictionary<Keys, bool>();
			_PressedTime = new Dictionary<Keys, long>();
		}

		public void Connect()
		{
			Device.RegisterDevice(SlimDX.Multimedia.UsagePage.Generic, SlimDX.Multimedia.UsageId.Keyboard, SlimDX.RawInput.DeviceFlags.None);
			Device.KeyboardInput += new EventHandler<KeyboardInputEventArgs>(KeyboardInput);
			// Restarting the stopwatch makes press times count from this connection.
			_Watch.Restart();
			
			// The modifier keys are added up front because Shift, Alt, Ctrl and Win read them by
			// key and would throw if they were missing.
			this.InitKey(Keys.ShiftKey);
			this.InitKey(Keys.LShiftKey);
			this.InitKey(Keys.RShiftKey);
			
			this.InitKey(Keys.Menu);
			this.InitKey(Keys.LMenu);
			this.InitKey(Keys.RMenu);
			
			this.InitKey(Keys.ControlKey);
			this.InitKey(Keys.LControlKey);
			this.InitKey(Keys.RControlKey);
			
			this.InitKey(Keys.LWin);
			this.InitKey(Keys.RWin);

			Console.WriteLine("Keyboard connected.");
			XnInput.InputManager.GetInstance().RaiseInputEvent(XnInput.InputManager.InputDeviceType.Keyboard, XnInput.InputManager.InputEventType.Connection, new InputDeviceConnectivityArgs(PlayerIndex.None, "Keyboard", true));
		}

		public void Disconnect()
		{
			Device.KeyboardInput -= KeyboardInput;
			_Watch.Stop();

			Console.WriteLine("Keyboard disconnected.");
			XnInput.InputManager.GetInstance().RaiseInputEvent(XnInput.InputManager.InputDeviceType.Keyboard, XnInput.InputManager.InputEventType.Connection, new InputDeviceConnectivityArgs(PlayerIndex.None, "Keyboard", false));
		}

		private void InitKey(Keys key)
		{
			// Ignores keys already present, so repeated calls never throw on a duplicate key.
			if (_Pressed.ContainsKey(key))
				return;

			_Pressed.Add(key, false);
			_PressedTime.Add(key, 0);
		}

		private void KeyboardInput(object sender, KeyboardInputEventArgs e)
		{
			InitKey(e.Key);

			bool old = _Pressed[e.Key];
			bool now = (e.State == KeyState.KeyDown) || (e.State == KeyState.SystemKeyDown);

			// Auto-repeated KeyDown messages for a key already down match neither branch, so one
			// press yields exactly one Pressed event.
			if (!old && now) // This is button pressing
			{
				_PressedTime[e.Key] = _Watch.ElapsedMilliseconds;
				// Modifier flags are read before _Pressed is updated below. As a result, pressing
				// Shift itself reports Shift as false, and releasing it reports Shift as true.
				_BufferedEvents.Enqueue(new QueuedEvent(InputManager.InputEventType.Pressed,
					new KeyboardEventArgs(e.Key, 0, Alt(), Shift(), Ctrl(), Win())));
			}
			else if (old && !now) // This is button releasing
			{
				// Example: a key pressed at 1200 ms and released at 1950 ms gives (1950 - 1200) *
				// 0.001 = 0.75 seconds.
				double duration = (_Watch.ElapsedMilliseconds - _PressedTime[e.Key]) * 0.001;
				_BufferedEvents.Enqueue(new QueuedEvent(InputManager.InputEventType.Released,
					new KeyboardEventArgs(e.Key, duration, Alt(), Shift(), Ctrl(), Win())));
			}
			
			_Pressed[e.Key] = now;
		}

		public void CheckForInput()
		{
			// Check for button events
			while (_BufferedEvents.Count != 0)
			{
				QueuedEvent ev = _BufferedEvents.Dequeue();
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.Keyboard, ev.Type, ev.Event);
			}
			
			// "Held" events
			foreach (var kvp in _Pressed)
			{
				if (!kvp.Value)
					continue;

				// The held duration counts in seconds from the press to this call, so it keeps
				// growing each frame without any per-frame accumulation.
				double durationheld = (_Watch.ElapsedMilliseconds - _PressedTime[kvp.Key]) * 0.001;
				InputManager.GetInstance().RaiseInputEvent(InputManager.InputDeviceType.Keyboard, InputManager.InputEventType.Held,
					new KeyboardEventArgs(kvp.Key, durationheld, Alt(), Shift(), Ctrl(), Win()));
			}
		}

		private bool Shift()
		{
			return _Pressed[Keys.ShiftKey] ||
				_Pressed[Keys.LShiftKey] ||
				_Pressed[Keys.RShiftKey];
		}

		private bool Alt()
		{
			return _Pressed[Keys.Menu] ||
				_Pressed[Keys.LMenu] ||
				_Pressed[Keys.RMenu];
		}

		private bool Ctrl()
		{
			return _Pressed[Keys.ControlKey] ||
				_Pressed[Keys.LControlKey] ||
				_Pressed[Keys.RControlKey];
		}

		private bool Win()
		{
			return _Pressed[Keys.LWin] ||
				_Pressed[Keys.RWin];
		}
	}
}
