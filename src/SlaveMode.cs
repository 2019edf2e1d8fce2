/*
 * Enumerates slave modes: disabled, buffered, or callback.
 */
namespace I2CClass
{
	public enum SlaveMode
	{
		Disable,
		Buffer,
		Callback
	}
}
