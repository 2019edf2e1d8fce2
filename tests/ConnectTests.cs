using System;
using System.Threading;
using Xunit;

namespace I2CClass.Tests
{
	public class ConnectTests
	{
		[Fact]
		public void OpenHandshakesAndConfiguresTheAdapter()
		{
			using(Adapter adapter = new Adapter())
			using(I2CControl control = new I2CControl())
			{
				ManualResetEvent status = new ManualResetEvent(false);
				control.Status += delegate { status.Set(); };
				control.TriggerType = TriggerType.InputRisingEdge;

				byte[] written = adapter.Connect(control);

				Assert.Equal("A2-49-00-04-60-91-0D", BitConverter.ToString(written));
				Assert.True(status.WaitOne(1000));
				Assert.Equal(DeviceType.Professional, control.DeviceType);
				Assert.Equal(2.1f, control.DeviceVersion);
				Assert.True(control.IsOpen);
				control.Close();
				Assert.False(control.IsOpen);
			}
		}
	}
}
