namespace Janus.Timer
{
	/// <summary> 
	/// Callback methods
	/// </summary>
	/// <param name="firedBy">Instance which fired</param>
	public delegate void TimerCallback(AsyncTimer firedBy);
}
