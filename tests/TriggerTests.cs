using Xunit;

namespace I2CClass.Tests
{
	public class TriggerTests
	{
		[Fact]
		public void TriggersAreReportedAndSet()
		{
			using(Adapter adapter = Adapter.Connected())
			{
				adapter.Control.TriggerType = TriggerType.InputEdge;
				adapter.Expect("A1 49 00 0C");
				adapter.Write(0xA8, 0x05);
				Assert.Equal("Trigger True", adapter.Event());
				// Lets the decoder finish that report before the next setting
				adapter.ExpectNothing();

				// The output's own report after its bits are written is not raised
				adapter.Control.TriggerType = TriggerType.OutputHighOnMaster;
				adapter.Expect("A1 49 00 12");
				adapter.Write(0xA8, 0x05);
				adapter.ExpectNoEvent();
				adapter.Write(0xA8, 0x05);
				Assert.Equal("Trigger True", adapter.Event());

				adapter.Control.TriggerMatchSequence(new byte[]{0xA0, 0x00, 0x11}, 3, true);
				adapter.Expect("B2 E0 A0 00 11 A0 8F 03 A0 49 06");
			}
		}
	}
}
