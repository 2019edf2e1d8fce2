using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace I2CClass.Tests
{
	/// <summary>
	/// A socat pseudo-terminal pair: the control opens DIR/host, the test plays the adapter on
	/// DIR/adapter.
	/// </summary>
	sealed class Adapter : IDisposable
	{
		private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		private readonly Process socat;
		private readonly SerialPort port;
		private readonly BlockingCollection<string> events = new BlockingCollection<string>();

		/// <summary>
		/// The control under test, on DIR/host.
		/// </summary>
		public readonly I2CControl Control = new I2CControl();

		public Adapter()
		{
			Directory.CreateDirectory(dir);
			socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + HostName + " pty,raw,echo=0,link=" + dir + "/adapter") { UseShellExecute = false });
			DateTime deadline = DateTime.Now.AddSeconds(10);
			while(!File.Exists(HostName) || !File.Exists(dir + "/adapter"))
			{
				if(DateTime.Now > deadline) throw new TimeoutException("socat made no pseudo-terminals");
				Thread.Sleep(10);
			}
			port = new SerialPort(dir + "/adapter", 115200);
			port.ReadTimeout = 20;
			port.Open();
		}

		public string HostName
		{
			get{return dir + "/host";}
		}

		/// <summary>
		/// Reads count bytes from the control, pumping the message loop for its timer.
		/// </summary>
		public byte[] Read(int count)
		{
			byte[] data = new byte[count];
			DateTime deadline = DateTime.Now.AddSeconds(5);
			for(int i=0; i<count; )
			{
				Application.DoEvents();
				try{data[i] = (byte)port.ReadByte(); i++;}
				catch(TimeoutException)
				{
					if(DateTime.Now > deadline) throw new TimeoutException("read " + BitConverter.ToString(data, 0, i) + " of " + count);
				}
			}
			return data;
		}

		/// <summary>
		/// The control writes these bytes next, given in hex with a space between bytes.
		/// </summary>
		public void Expect(string hex)
		{
			byte[] data = Read(hex.Split(' ').Length);
			Assert.Equal(hex, Hex(data, 0, data.Length));
		}

		public static string Hex(byte[] data, int start, int count)
		{
			return BitConverter.ToString(data, start, count).Replace('-', ' ');
		}

		/// <summary>
		/// Nothing more has been written by the control.
		/// </summary>
		public void ExpectNothing()
		{
			Thread.Sleep(100);
			Assert.Equal(0, port.BytesToRead);
		}

		public void Write(params byte[] data)
		{
			port.Write(data, 0, data.Length);
		}

		/// <summary>
		/// Records the control's events, opens it and answers its handshake as a Professional 2.1
		/// adapter; returns what the control writes then: the configuration write, the pull-up
		/// command and CR.
		/// </summary>
		public byte[] Connect()
		{
			I2CControl control = Control;
			control.I2CMessage += delegate
			{
				byte[] msg = new byte[256];
				bool[] acks = new bool[256];
				int len = control.Read(msg, acks);
				events.Add(string.Format("I2CMessage {0:X2} len {1} [{2}] acks [{3}] stop {4} repeated {5} transmitted {6} {7}ms",
					control.Address, control.Len, BitConverter.ToString(msg, 0, len), string.Concat(acks.Take(len).Select(a => a ? 1 : 0)),
					control.StopCondition, control.RepeatedStart, control.Transmitted, (control.EndTimeStamp - control.TimeStamp).TotalMilliseconds));
			};
			control.Status += delegate { events.Add("Status " + control.LineStatus); };
			control.Slave += delegate { events.Add(string.Format("Slave {0} {1:X2} request {2}", control.SlaveNumber, control.SlaveAddress, control.SlaveRequest)); };
			control.Trigger += delegate { events.Add("Trigger " + control.TriggerDirection); };
			control.PortName = HostName;
			control.Open();
			Expect("E2");
			Write(0xF0, 0x06, 0x21);
			Expect("62 31 31 35 0D");
			Write(0x0D, 0x0D);
			return Read(7);
		}

		/// <summary>
		/// A new adapter whose control is connected.
		/// </summary>
		public static Adapter Connected()
		{
			Adapter adapter = new Adapter();
			try
			{
				adapter.Connect();
				Assert.Equal("Status OK", adapter.Event());
				return adapter;
			}
			catch
			{
				adapter.Dispose();
				throw;
			}
		}

		/// <summary>
		/// The next event the control raised, as text.
		/// </summary>
		public string Event()
		{
			string text;
			return events.TryTake(out text, 2000) ? text : "no event";
		}

		public void ExpectNoEvent()
		{
			string text;
			Assert.False(events.TryTake(out text, 200), text);
		}

		/// <summary>
		/// The adapter's wire form of a message's bytes: one bit stream, most significant bit first,
		/// cut into 7-bit groups.
		/// </summary>
		public static byte[] Groups(params byte[] bytes)
		{
			byte[] groups = new byte[(bytes.Length*8 + 6)/7];
			for(int bit=0; bit<bytes.Length*8; bit++)
				if((bytes[bit/8] & (0x80 >> (bit%8))) != 0)
					groups[bit/7] |= (byte)(0x40 >> (bit%7));
			return groups;
		}

		public void Dispose()
		{
			// Mono's SerialPort joins no container, so Dispose alone would leave the port open and
			// the receive thread running
			Control.Close();
			Control.Dispose();
			port.Close();
			if(!socat.HasExited) socat.Kill();
			Directory.Delete(dir, true);
		}
	}
}
