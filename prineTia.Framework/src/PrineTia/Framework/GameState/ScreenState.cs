using System;
using Microsoft.Xna.Framework;

namespace PrineTia.Framework.GameState
{
	/// <summary>
	/// Enum describes the screen transition state.
	/// </summary>
	public enum ScreenState
	{
		TransitionOn,
		Active,
		TransitionOff,
		Hidden,
	}
}
