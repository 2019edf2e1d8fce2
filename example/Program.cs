// I2CMonitor PORT [ADDRESS BYTE...], in hex: prints every event of an I2CControl on PORT and, once
// connected, transmits the bytes to the address. Enter, or the end of its input, closes it.
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using I2CClass;

namespace I2CMonitor
{
	static class Program
	{
		static void Main(string[] args)
		{
			I2CControl control = new I2CControl();
			SynchronizationContext ui = new WindowsFormsSynchronizationContext();
			byte[] given = args.Skip(1).Select(a => Convert.ToByte(a, 16)).ToArray();
			bool connected = false;

			control.PortName = args[0];
			control.Status += delegate
			{
				Console.WriteLine("Status: {0} {1:0.0} {2}", control.DeviceType, control.DeviceVersion, control.LineStatus);
				if(connected || given.Length == 0) return;
				connected = true;
				// The control writes the handshake's closing CR after this event returns, so the transmit waits
				// for the message loop and a moment more, or it could reach the adapter before that CR.
				ui.Post(delegate { Thread.Sleep(100); control.Transmit(given[0], given.Skip(1).ToArray(), (uint)(given.Length-1), 0, 0); }, null);
			};
			control.I2CMessage += delegate
			{
				byte[] msg = new byte[control.Len];
				bool[] acks = new bool[control.Len];
				int len = control.Read(msg, acks);
				Console.WriteLine("I2CMessage {0:HH:mm:ss.fff} address {1:X2}, {2} bytes: {3}; StopCondition {4}, RepeatedStart {5}, Transmitted {6}",
					control.TimeStamp, control.Address, len, string.Join(" ", msg.Take(len).Select((b, i) => b.ToString("X2") + (acks[i] ? "" : "(not acknowledged)"))),
					control.StopCondition, control.RepeatedStart, control.Transmitted);
			};
			control.Slave += delegate
			{
				Console.WriteLine("Slave {0} address {1:X2}, SlaveRequest {2}", control.SlaveNumber, control.SlaveAddress, control.SlaveRequest);
			};
			control.Trigger += delegate
			{
				Console.WriteLine("Trigger {0}", control.TriggerDirection ? "rising" : "falling");
			};

			control.Open();
			new Thread(delegate() { Console.ReadLine(); ui.Post(delegate { Application.ExitThread(); }, null); }){IsBackground = true}.Start();
			Application.Run();
			control.Close();
		}
	}
}
