// Stand-in for Rewired's Controller, Joystick and ControllerType (the input plug-in): what the game reads off a controller; none is ever attached here.
using System;
using System.Collections.Generic;

namespace Rewired
{
	public enum ControllerType { Keyboard, Mouse, Joystick }

	public interface IControllerTemplate
	{
		Guid typeGuid { get; }
	}

	public class Controller
	{
		public string name { get; protected set; }
		public bool isConnected { get; protected set; }
		public ControllerType type { get; protected set; }
		public IList<IControllerTemplate> Templates { get; protected set; } = new IControllerTemplate[0];
		public int templateCount { get { return Templates.Count; } }
	}

	public class Joystick : Controller
	{
		public Guid hardwareTypeGuid { get; protected set; }
	}
}
