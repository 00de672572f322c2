namespace Brarito.VirtualConfigurator
{
	/// <summary>
	/// BT systems
	/// </summary>
	public enum BTSystem
	{
		/// <summary>
		/// Automation
		/// </summary>
		Automation = 0,

		/// <summary>
		/// Thermo/HVAC
		/// </summary>
		Thermo = 1,
	}
}
