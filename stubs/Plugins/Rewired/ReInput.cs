// Stand-in for Rewired's ReInput and Player (the input plug-in): ready, one player, no joystick attached, so no action button is ever down. Keyboard and mouse come through UnityEngine.Input.
using System.Collections.Generic;

namespace Rewired
{
	public static class ReInput
	{
		public static bool isReady { get { return true; } }
		public static PlayerHelper players { get; } = new PlayerHelper();

		public class PlayerHelper
		{
			readonly Player player = new Player();

			public Player GetPlayer(int playerId) { return player; }
		}
	}

	public class Player
	{
		public ControllerHelper controllers { get; } = new ControllerHelper();

		public bool GetButton(int actionId) { return false; }

		public class ControllerHelper
		{
			public int joystickCount { get { return Joysticks.Count; } }
			public IList<Joystick> Joysticks { get; } = new Joystick[0];

			// Null: no joystick has been used (null means keyboard and mouse to the game).
			public Controller GetLastActiveController() { return null; }
		}
	}
}
