/*
 * Reports a device connecting or disconnecting, with its player slot and a display name.
 */
using System;

namespace XnInput
{
	public class InputDeviceConnectivityArgs : EventArgs
	{
		public PlayerIndex Player;
		public string Name;
		public bool Connected;

		public InputDeviceConnectivityArgs(PlayerIndex player, string name, bool connected)
		{
			this.Player = player;
			this.Name = name;
			this.Connected = connected;
		}
	}
}
