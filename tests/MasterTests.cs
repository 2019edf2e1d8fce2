/*
 * Checks the bytes the control writes for master transmits and reads, and the messages it reports
 * back. A request is written only after the adapter ends the previous message with D0. A long
 * transmit goes out 16 bytes at a time, with each further page sent when the adapter answers F5.
 */
using System;
using System.Linq;
using Xunit;

namespace I2CClass.Tests
{
	public class MasterTests
	{
		[Fact]
		public void TransmitsAreWrittenOneAtATimeAndLongOnesInPages()
		{
			using(Adapter adapter = Adapter.Connected())
			{
				byte[] data = Enumerable.Range(0, 40).Select(i => (byte)i).ToArray();
				adapter.Control.Transmit(0xA0, new byte[]{1, 2, 3, 4}, 4, 0, 0);
				// Variables 0x90 (address), 0x88 (length), 0x4D (hold) and 0x80 (read-back count)
				// are set one by one; B3 writes four buffer bytes and 31 starts the write.
				adapter.Expect("A0 90 A0 A0 88 04 B3 00 01 02 03 04 A0 4D 00 A0 80 00 A0 40 01 31");
				adapter.Control.Transmit(0xA0, data, 40, 0, 0);
				// The queue is full before the last of these, which it refuses
				for(int i=0; i<4095; i++)
					adapter.Control.Transmit(0xA0, data, 1, 0, 0);
				adapter.ExpectNothing();

				adapter.Write(0x88, 0x02);
				adapter.Write(Adapter.Groups(0xA0, 1, 2, 3, 4));
				adapter.Write(0xD0);
				Assert.Equal("I2CMessage A0 len 5 [A0-01-02-03-04] acks [11111] stop True repeated False transmitted True 0ms", adapter.Event());
				// Length byte 0x88 is above 32, so 0x42:0x43 = 0001 make it 32*1 + (0x88 & 0x1F) =
				// 40, and only the first 16 bytes go out now.
				adapter.Expect("A0 90 A0 A0 88 88 BF 00 " + Adapter.Hex(data, 0, 16) + " A1 42 00 01 A0 4D 00 A0 80 00 A0 40 01 31");

				// The groups that hold the address and the first 16 bytes, then the next 16
				byte[] groups = Adapter.Groups(new byte[]{0xA0}.Concat(data).ToArray());
				adapter.Write(0x88, 0x02);
				// The address and 16 bytes are 136 bits, and 19 whole 7-bit groups of them have
				// gone out when the adapter asks for more.
				adapter.Write(groups.Take(19).ToArray());
				adapter.Write(0xF5);
				adapter.Expect("BF 10 " + Adapter.Hex(data, 16, 16));
				adapter.Write(groups.Skip(19).Take(18).ToArray());
				adapter.Write(0xF5);
				adapter.Expect("B7 00 " + Adapter.Hex(data, 32, 8));
				adapter.Write(groups.Skip(37).ToArray());
				adapter.Write(0xD0);
				Assert.Equal("I2CMessage A0 len 41 [A0-" + BitConverter.ToString(data) + "] acks [" + new string('1', 41) + "] stop True repeated False transmitted True 0ms", adapter.Event());
			}
		}

		[Fact]
		public void RequestReadsAndBusHoldIsReleased()
		{
			using(Adapter adapter = Adapter.Connected())
			{
				adapter.Control.Request(0xA0, 5);
				// A5 writes six variables from 0x44: the address A1, and the count 5 at 0x46:0x47;
				// 72 starts the read.
				adapter.Expect("A5 44 A1 00 00 05 00 20 72");
				adapter.Write(0x88, 0x02);
				adapter.Write(Adapter.Groups(0xA1, 0x11, 0x22, 0x33, 0x44, 0x55));
				adapter.Write(0xD0);
				Assert.Equal("I2CMessage A1 len 6 [A1-11-22-33-44-55] acks [111111] stop True repeated False transmitted True 0ms", adapter.Event());
				adapter.ExpectNothing();

				adapter.Control.Transmit(0xA2, new byte[0], 0, 0, 0);
				adapter.Expect("A0 90 A2 A0 88 00 A0 4D 00 A0 80 00 A0 40 01 31");
				adapter.Write(0x88, 0x02);
				adapter.Write(Adapter.Groups(0xA2));
				adapter.Write(0xD0);
				Assert.Equal("I2CMessage A2 len 1 [A2] acks [1] stop True repeated False transmitted True 0ms", adapter.Event());

				// The last argument 1 sets 0x4D, so the adapter holds the bus until the control
				// sends 73.
				adapter.Control.Transmit(0xA0, new byte[]{7}, 1, 0, 1);
				adapter.Expect("A0 90 A0 A0 88 01 B0 00 07 A0 4D 01 A0 80 00 A0 40 01 31");
				adapter.Control.ReleaseBusHold();
				adapter.Expect("73");
			}
		}
	}
}
