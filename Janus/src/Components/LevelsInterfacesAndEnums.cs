using Crestron.SimplSharp;

namespace Janus.Components {
	/// <summary>
	/// Callback for device Level events.
	/// </summary>
	/// <param name="level">Level</param>
	public delegate void LevelCallback(float level);
}
