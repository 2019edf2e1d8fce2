/*
 * Value type holding a slave address, data array, length and transmit position.
 */
namespace I2CClass
{
	struct SLAVE
	{
		public byte Address;
		public byte[] Data;
		public short Length;
		public short TxPos;
	}
}
