/*
 * Opens the control against a Professional 2.1 handshake reply and checks the settings it writes
 * and the state it reports.
 */
using System;
using Xunit;

namespace I2CClass.Tests
{
	public class ConnectTests
	{
		[Fact]
		public void OpenHandshakesAndConfiguresTheAdapter()
		{
			using(Adapter adapter = new Adapter())
			{
				I2CControl control = adapter.Control;
				control.TriggerType = TriggerType.OutputLowOnMaster;
				control.AckDetect = true;

				// A2 writes three variables from 0x49, and 0x4A = F2 carries ack detection (40)
				// and a falling (20) trigger output (10) on master write (02).
				Assert.Equal("A2-49-00-F2-60-91-0D", BitConverter.ToString(adapter.Connect()));
				Assert.Equal("Status OK", adapter.Event());
				Assert.Equal(DeviceType.Professional, control.DeviceType);
				Assert.Equal(2.1f, control.DeviceVersion);
				Assert.True(control.IsOpen);
				control.Close();
				Assert.False(control.IsOpen);
			}
		}
	}
}
