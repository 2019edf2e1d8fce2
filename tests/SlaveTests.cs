/*
 * Configures slaves in callback and buffer mode and checks the variables written, the data
 * requests answered and the messages reported.
 */
using Xunit;

namespace I2CClass.Tests
{
	public class SlaveTests
	{
		[Fact]
		public void SlavesAnswerAndAreDisabled()
		{
			using(Adapter adapter = Adapter.Connected())
			{
				I2CControl control = adapter.Control;
				control.Slave += delegate { if(control.SlaveRequest) control.SlaveData(1, new byte[]{0x31, 0x32, 0x33}, 3); };
				control.SlaveConfig(1, 0x42, SlaveMode.Callback);
				// Slave 1 takes address 43 at 0x91, mode C0 at 0x89 and enable bit 02 at 0x41.
				adapter.Expect("A0 91 43 A0 89 C0 A1 49 80 80 A0 41 02");

				adapter.Write(0xB1);
				Assert.Equal("Slave 1 42 request True", adapter.Event());
				// B1 asks slave 1 for data; the handler's bytes land at buffer offset 1*32 = 0x20,
				// length 3 replaces C0, and the rest is written again.
				adapter.Expect("B2 20 31 32 33 A0 91 43 A0 89 03 A1 49 80 80 A0 41 02");

				adapter.Write(0x80, 0x05);
				adapter.Write(Adapter.Groups(0x43, 0x31, 0x32, 0x33));
				adapter.Write(0xD0);
				Assert.Equal("Slave 1 42 request False", adapter.Event());
				Assert.Equal("I2CMessage 43 len 4 [43-31-32-33] acks [1111] stop True repeated False transmitted False 0ms", adapter.Event());

				control.SlaveConfig(2, 0x44, SlaveMode.Buffer);
				control.SlaveData(2, new byte[]{0x51, 0x52, 0x53}, 3);
				// The buffer-mode slave's data goes at offset 2*32 = 0x40, and the enable mask
				// becomes 06.
				adapter.Expect("B2 40 51 52 53 A0 92 45 A0 8A 03 A1 49 80 80 A0 41 06");

				control.SlaveConfig(1, 0x42, SlaveMode.Disable);
				adapter.Expect("A0 41 04");
				control.SlaveConfig(2, 0x44, SlaveMode.Disable);
				// Only when no slave is left enabled are 0x49 and 0x4A zeroed as well.
				adapter.Expect("A0 41 00 A1 49 00 00");

				// A refill asked for a callback slave that has no data yet writes nothing
				control.SlaveConfig(3, 0x46, SlaveMode.Callback);
				adapter.Expect("A0 93 47 A0 8B C0 A1 49 80 80 A0 41 08");
				adapter.Write(0x80, 0x05);
				adapter.Write(Adapter.Groups(0x47, 0xFF));
				adapter.Write(0xF5);
				adapter.ExpectNothing();
				adapter.Write(0xD0);
				Assert.Equal("Slave 3 46 request False", adapter.Event());
				Assert.Equal("I2CMessage 47 len 2 [47-FF] acks [11] stop True repeated False transmitted False 0ms", adapter.Event());
			}
		}
	}
}
