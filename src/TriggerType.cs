/*
 * Enumerates trigger behaviours: none, input edges, or outputs driven on match, slave, master or
 * constantly.
 */
namespace I2CClass
{
	public enum TriggerType
	{
		None,
		InputEdge,
		InputRisingEdge,
		InputFallingEdge,
		OutputHighOnMatch,
		OutputLowOnMatch,
		OutputHighOnSlave,
		OutputLowOnSlave,
		OutputHighOnMaster,
		OutputLowOnMaster,
		OutputHigh,
		OutputLow
	}
}
