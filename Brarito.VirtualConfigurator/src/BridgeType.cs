namespace Brarito.VirtualConfigurator
{
	/// <summary>
	/// Bridge types
	/// </summary>
	public enum BridgeType
	{
		/// <summary>
		/// Command bridge
		/// </summary>
		COMMAND = 0,

		/// <summary>
		/// Monitor bridge
		/// </summary>
		MONITOR = 1,
	}
}
