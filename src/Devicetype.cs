/*
 * Enumerates device kinds numbered from four: Interface 4, Standard 5, Professional 6.
 */
namespace I2CClass
{
	public enum DeviceType
	{
		Interface = 4,
		Standard,
		Professional
	}
}
