/*
 * Enumerates bus line states: OK, or clock, data or both stuck.
 */
namespace I2CClass
{
	public enum LineStutus
	{
		OK,
		ClockStuck,
		DataStuck,
		ClockAndDataStuck
	}
}
