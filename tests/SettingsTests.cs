/*
 * Checks how line-status reports become events and when bus settings reach the adapter.
 */
using Xunit;

namespace I2CClass.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void LineStatusIsReportedWhenItChanges()
		{
			using(Adapter adapter = Adapter.Connected())
			{
				// F6 before a tick reports the clock held low; a plain tick restores OK, and
				// repeating that tick raises nothing.
				adapter.Write(0xF6, 0xF1);
				Assert.Equal("Status ClockStuck", adapter.Event());
				adapter.Write(0xF1);
				Assert.Equal("Status OK", adapter.Event());
				adapter.Write(0xF1);
				adapter.ExpectNoEvent();
			}
		}

		[Fact]
		public void BusSettingsAreWritten()
		{
			using(Adapter adapter = Adapter.Connected())
			{
				I2CControl control = adapter.Control;
				control.Pullups = true;
				adapter.Expect("90");
				control.Pullups = false;
				adapter.Expect("91");
				control.AckDetect = true;
				adapter.Expect("A0 4A C0");

				control.TransmitBusSpeed = 300000;
				// The speed is rounded to 8000000/(256-0xE6) = 8000000/26 = 307692 Hz, and the new
				// divider goes out ahead of the next transmit, not at once.
				Assert.Equal(307692, control.TransmitBusSpeed);
				control.Transmit(0xA0, new byte[]{1}, 1, 0, 0);
				adapter.Expect("A0 4B E6 A0 90 A0 A0 88 01 B0 00 01 A0 4D 00 A0 80 00 A0 40 01 31");
				control.Transmit(0xA0, new byte[]{2}, 1, 0, 0);
				adapter.Write(0x88, 0x02);
				adapter.Write(Adapter.Groups(0xA0, 1));
				adapter.Write(0xD0);
				adapter.Expect("A0 90 A0 A0 88 01 B0 00 02 A0 4D 00 A0 80 00 A0 40 01 31");
			}
		}
	}
}
