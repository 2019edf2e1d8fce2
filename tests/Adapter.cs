using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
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

		public void Expect(params byte[] data)
		{
			Assert.Equal(BitConverter.ToString(data), BitConverter.ToString(Read(data.Length)));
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
		/// Opens the control and answers its handshake as a Professional 2.1 adapter; returns what
		/// the control writes then: the configuration write, the pull-up command and CR.
		/// </summary>
		public byte[] Connect(I2CControl control)
		{
			control.PortName = HostName;
			control.Open();
			Expect(0xE2);
			Write(0xF0, 0x06, 0x21);
			Expect((byte)'b', (byte)'1', (byte)'1', (byte)'5', 0x0D);
			Write(0x0D, 0x0D);
			return Read(7);
		}

		public void Dispose()
		{
			port.Close();
			if(!socat.HasExited) socat.Kill();
			Directory.Delete(dir, true);
		}
	}
}
