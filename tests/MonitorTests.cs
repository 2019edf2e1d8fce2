/*
 * Feeds the control bus traffic it did not send itself and checks the messages it reports.
 */
using Xunit;

namespace I2CClass.Tests
{
	public class MonitorTests
	{
		[Fact]
		public void ForeignWriteWithRepeatedStartGivesTwoMessages()
		{
			using(Adapter adapter = Adapter.Connected())
			{
				// 80 05 opens a foreign start 5 ms on, C3 is a repeated start 3 ms later, and D2
				// is the end 2 ms after that, which gives the two durations.
				adapter.Write(0x80, 0x05);
				adapter.Write(Adapter.Groups(0xA0, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17));
				adapter.Write(0xC3);
				adapter.Write(Adapter.Groups(0xA1, 0x55, 0x66));
				adapter.Write(0xD2);

				Assert.Equal("I2CMessage A0 len 9 [A0-10-11-12-13-14-15-16-17] acks [111111111] stop False repeated False transmitted False 3ms", adapter.Event());
				Assert.Equal("I2CMessage A1 len 3 [A1-55-66] acks [111] stop True repeated True transmitted False 2ms", adapter.Event());
			}
		}

		[Fact]
		public void ProtocolErrorAndUnacknowledgedAddressAreReported()
		{
			using(Adapter adapter = Adapter.Connected())
			{
				adapter.Write(0xF9);
				Assert.Equal("I2CMessage 00 len 0 [] acks [] stop True repeated False transmitted True 0ms", adapter.Event());

				adapter.Write(0x80, 0x05);
				adapter.Write(Adapter.Groups(0x90));
				// F3 after the address marks it not acknowledged, so its ack bit is 0.
				adapter.Write(0xF3, 0xD0);
				Assert.Equal("I2CMessage 90 len 1 [90] acks [0] stop True repeated False transmitted False 0ms", adapter.Event());
			}
		}
	}
}
