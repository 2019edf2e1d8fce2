// A stand-in for the serial I2C adapter device: it answers I2CControl on the other end of a
// pseudo-terminal pair as ../shared/adapter.md describes, with one simulated memory at address
// byte A0 on its bus, and reads foreign bus traffic from its standard input. No real bus is behind it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace I2CAdapter
{
	static class Program
	{
		#region State

		private const byte MEMORY_ADDRESS = 0xA0;

		private static SerialPort port;
		private static byte[] variables = new byte[256];
		private static byte[] buffer = new byte[256];
		private static byte[] memory = new byte[256];
		private static byte pointer;

		// Milliseconds since binary mode, and how many of them the reports have carried
		private static Stopwatch clock;
		private static long reported;

		// Bits of the message in progress not yet sent as a 7-bit group
		private static int bits;
		private static int bitCount;
		private static List<byte> message = new List<byte>();

		private static bool clockLow;
		private static bool dataLow;
		private static bool bufferWritten;
		private static bool slavesWritten;
		private static bool stopped;
		private static ConcurrentQueue<string> input = new ConcurrentQueue<string>();

		#endregion

		static void Main(string[] args)
		{
			port = new SerialPort(args[0], 115200);
			port.Open();
			Console.WriteLine("adapter on {0}", args[0]);
			new Thread(ReadInput){IsBackground = true}.Start();
			while(true)
			{
				Serve(() => !input.IsEmpty, -1);
				string line;
				if(input.TryDequeue(out line)) Foreign(line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries));
			}
		}

		private static void ReadInput()
		{
			string line;
			while((line = Console.ReadLine()) != null)
				input.Enqueue(line);
		}

		/// <summary>
		/// Handles the control's commands until done, or timeout ms have passed (-1: no limit).
		/// </summary>
		private static void Serve(Func<bool> done, int timeout)
		{
			Stopwatch waited = Stopwatch.StartNew();
			while(!done() && (timeout < 0 || waited.ElapsedMilliseconds < timeout))
			{
				if(port.BytesToRead > 0)
					Command(ReadByte());
				else
				{
					Tick();
					Thread.Sleep(1);
				}
			}
		}

		#region Commands from the control

		private static byte ReadByte()
		{
			return (byte)port.ReadByte();
		}

		private static void Command(byte command)
		{
			switch(command)
			{
				case 0xE2 :
					Send(0xF0, 0x05, 0x10);
					Console.WriteLine("binary mode asked: Standard 1.0");
					break;
				case (byte)'b' :
					string text = "b" + port.ReadTo("\r");
					port.Write(text + "\r\r");
					Console.WriteLine(text);
					break;
				case 0x0D :
					clock = Stopwatch.StartNew();
					reported = 0;
					Console.WriteLine("binary mode");
					break;
				case 0x90 :
				case 0x91 :
					Console.WriteLine(command == 0x90 ? "pull-ups on" : "pull-ups off");
					break;
				case 0x31 :
					MasterWrite();
					break;
				case 0x72 :
					MasterRead();
					break;
				case 0x73 :
					stopped = true;
					Console.WriteLine("stop");
					break;
				default :
					if((command & 0xF0) == 0xA0)
						WriteVariables(command & 0x0F);
					else if((command & 0xF0) == 0xB0)
						WriteBuffer(command & 0x0F);
					break;
			}
		}

		private static void WriteVariables(int last)
		{
			byte address = ReadByte();
			for(int i=0; i<=last; i++)
				variables[(byte)(address+i)] = ReadByte();
			if((byte)(0x4B-address) <= last)
				Console.WriteLine("bus speed {0} Hz", 8000000/(256-variables[0x4B]));
			if((byte)(0x41-address) <= last)
				slavesWritten = true;
			if(clock != null && ((byte)(0x49-address) <= last || (byte)(0x4A-address) <= last))
				FireTrigger("output re-levelled");
		}

		private static void WriteBuffer(int last)
		{
			byte offset = ReadByte();
			for(int i=0; i<=last; i++)
				buffer[(byte)(offset+i)] = ReadByte();
			bufferWritten = true;
		}

		private static void MasterWrite()
		{
			byte address = variables[0x90];
			int length = Length(variables[0x88]);
			List<byte> data = new List<byte>();
			Start(true);
			Add(address);
			if(Acknowledged(address))
			{
				for(int p=0; p<length; p++)
				{
					if(p > 0 && p % 16 == 0 && length > 32) Refill();
					data.Add(buffer[p % 32]);
					Add(buffer[p % 32]);
				}
				Console.WriteLine("master write {0:X2}: {1}", address, Hex(data));
				Written(address, data);
				if(variables[0x80] > 0)
				{
					RepeatedStart(true);
					Read((byte)(address|1), variables[0x80], false);
				}
			}
			Hold(variables[0x4D] == 1);
			End();
			Triggers(true, address);
		}

		private static void MasterRead()
		{
			bool lengthFirst = (variables[0x49] & 0x40) != 0;
			Start(true);
			Read(variables[0x44], lengthFirst ? 1 : variables[0x46]*256 + variables[0x47], lengthFirst);
			Hold((variables[0x49] & 0x08) != 0);
			End();
			Triggers(false, variables[0x44]);
		}

		private static void Hold(bool hold)
		{
			if(!hold) return;
			Flush();
			Console.WriteLine("bus held");
			stopped = false;
			Serve(() => stopped, -1);
		}

		/// <summary>
		/// Asks for the next 16 bytes of the message and takes the control's commands until they come.
		/// </summary>
		private static void Refill()
		{
			Send(0xF5);
			bufferWritten = false;
			Serve(() => bufferWritten, 1000);
		}

		/// <summary>
		/// A length byte of up to 32 is the length; above that it is 32 bytes a page plus its low bits.
		/// </summary>
		private static int Length(byte length)
		{
			if(length <= 32) return length;
			return 32*(variables[0x42]*256 + variables[0x43]) + (length & 0x1F);
		}

		#endregion

		#region Foreign bus traffic

		private static void Foreign(string[] words)
		{
			if(words.Length == 0 || clock == null) return;
			switch(words[0])
			{
				case "w" :
				case "r" :
					ForeignMessage(words);
					break;
				case "e" :
					bool rising = words[1] == "+";
					Console.WriteLine("edge {0}", rising ? "rising" : "falling");
					if((variables[0x4A] & (rising ? 0x04 : 0x08)) != 0) Edge(rising);
					break;
				case "l" :
					string low = words.Length > 1 ? words[1] : "";
					clockLow = low.Contains("c");
					dataLow = low.Contains("d");
					Console.WriteLine("held low: clock {0}, data {1}", clockLow, dataLow);
					break;
			}
		}

		/// <summary>
		/// "w AA DD ... [r N]" or "r AA N", in hex.
		/// </summary>
		private static void ForeignMessage(string[] words)
		{
			byte address = Convert.ToByte(words[1], 16);
			int read = words[0] == "r" ? 1 : Array.IndexOf(words, "r");
			if(read > 0) Callback((byte)(address|1));
			Start(false);
			if(words[0] == "w")
			{
				Add(address);
				if(Acknowledged(address))
				{
					List<byte> data = words.Skip(2).Take((read < 0 ? words.Length : read) - 2).Select(w => Convert.ToByte(w, 16)).ToList();
					foreach(byte b in data) Add(b);
					Written(address, data);
					if(read > 0) RepeatedStart(false);
				}
				else
					read = -1;
			}
			if(read > 0) Read((byte)(address|1), Convert.ToInt32(words[read+1], 16), false);
			End();
			Triggers(false, address);
		}

		#endregion

		#region The bus

		/// <summary>
		/// The control's slave (1..4) at this address byte, or 0.
		/// </summary>
		private static int SlaveAt(byte address)
		{
			for(int n=1; n<=4; n++)
				if((variables[0x41] & (1 << n)) != 0 && (variables[0x90+n] & 0xFE) == (address & 0xFE))
					return n;
			return 0;
		}

		/// <summary>
		/// Called after the address byte is added; a message that is not acknowledged ends there.
		/// </summary>
		private static bool Acknowledged(byte address)
		{
			if((address & 0xFE) == MEMORY_ADDRESS || SlaveAt(address) > 0) return true;
			Flush();
			if((variables[0x4A] & 0x40) != 0) Send(0xF3);
			Console.WriteLine("{0:X2} not acknowledged", address);
			return false;
		}

		private static void Written(byte address, List<byte> data)
		{
			if((address & 0xFE) != MEMORY_ADDRESS || data.Count == 0) return;
			pointer = data[0];
			foreach(byte b in data.Skip(1))
				memory[pointer++] = b;
			if(data.Count == 1)
				Console.WriteLine("memory pointer {0:X2}", data[0]);
			else
				Console.WriteLine("memory holds {0} from {1:X2}", Hex(data.Skip(1)), data[0]);
		}

		/// <summary>
		/// A master reads count bytes from address; lengthFirst: the first byte read adds the count
		/// that follows.
		/// </summary>
		private static void Read(byte address, int count, bool lengthFirst)
		{
			List<byte> data = new List<byte>();
			int n = SlaveAt(address);
			Add(address);
			if(!Acknowledged(address)) return;
			for(int i=0; i<count; i++)
			{
				byte b;
				if(n == 0)
					b = memory[pointer++];
				else
				{
					if(i > 0 && i % 16 == 0 && (variables[0x88+n] & 0x80) != 0) Refill();
					b = i < Length(variables[0x88+n]) ? buffer[n*32 + i % 32] : (byte)0xFF;
				}
				if(lengthFirst && i == 0) count += b;
				data.Add(b);
				Add(b);
			}
			Console.WriteLine("read {0:X2}: {1}", address, Hex(data));
		}

		/// <summary>
		/// A slave in callback mode is asked for its data before a master reads it.
		/// </summary>
		private static void Callback(byte address)
		{
			int n = SlaveAt(address);
			if(n == 0 || variables[0x88+n] != 0xC0) return;
			Send((byte)(0xB0|n));
			slavesWritten = false;
			Serve(() => slavesWritten, 1000);
			Console.WriteLine("slave {0} {1}", n, slavesWritten ? "answered" : "did not answer");
		}

		private static void Triggers(bool masterWrite, byte address)
		{
			if(masterWrite && (variables[0x4A] & 0x02) != 0)
				FireTrigger("master write");
			else if((variables[0x4A] & 0x01) != 0 && SlaveAt(address) > 0)
				FireTrigger("message to slave");
			else if((variables[0x49] & 0x03) == 0x03 && Matches())
				FireTrigger("match");
		}

		/// <summary>
		/// The message's bytes hold the trigger match sequence of slot 7, at their start when
		/// volatile bit 0x04 is set.
		/// </summary>
		private static bool Matches()
		{
			int length = variables[0x8F];
			byte[] sequence = buffer.Skip(0xE0).Take(length).ToArray();
			int last = (variables[0x49] & 0x04) != 0 ? 0 : message.Count - length;
			for(int i=0; i<=last; i++)
				if(length > 0 && message.Skip(i).Take(length).SequenceEqual(sequence)) return true;
			return false;
		}

		private static void FireTrigger(string why)
		{
			if((variables[0x4A] & 0x10) == 0) return;
			bool rising = (variables[0x4A] & 0x20) == 0;
			Edge(rising);
			Console.WriteLine("trigger output {0}: {1}", rising ? "rising" : "falling", why);
		}

		#endregion

		#region Reports to the control

		private static void Send(params byte[] data)
		{
			port.Write(data, 0, data.Length);
		}

		/// <summary>
		/// The milliseconds since the reported time, at most most; the report carries them.
		/// </summary>
		private static int Delta(int most)
		{
			long d = Math.Min(clock.ElapsedMilliseconds - reported, most);
			reported += d;
			return (int)d;
		}

		private static void Start(bool own)
		{
			int d = Delta(1023);
			message.Clear();
			Send((byte)(0x80 | (own ? 0x08 : 0) | (d >> 7)), (byte)(d & 0x7F));
		}

		private static void RepeatedStart(bool own)
		{
			Flush();
			Send((byte)((own ? 0xE0 : 0xC0) | Delta(15)));
		}

		private static void End()
		{
			Flush();
			Send((byte)(0xD0 | Delta(15)));
		}

		private static void Edge(bool rising)
		{
			int d = Delta(1023);
			Send((byte)(0xA0 | (rising ? 0x08 : 0) | (d >> 7)), (byte)(d & 0x7F));
		}

		/// <summary>
		/// Adds a byte to the message's bit stream and sends each 7-bit group as soon as it is whole.
		/// </summary>
		private static void Add(byte data)
		{
			message.Add(data);
			bits = (bits << 8) | data;
			bitCount += 8;
			while(bitCount >= 7)
			{
				bitCount -= 7;
				Send((byte)((bits >> bitCount) & 0x7F));
			}
			bits &= (1 << bitCount) - 1;
		}

		/// <summary>
		/// Sends the last group of a message's part, padded with zeros.
		/// </summary>
		private static void Flush()
		{
			if(bitCount > 0) Send((byte)((bits << (7 - bitCount)) & 0x7F));
			bits = 0;
			bitCount = 0;
		}

		private static void Tick()
		{
			while(clock != null && clock.ElapsedMilliseconds - reported >= 1000)
			{
				if(clockLow) Send(0xF6);
				if(dataLow) Send(0xF7);
				Send(0xF1);
				reported += 1000;
			}
		}

		private static string Hex(IEnumerable<byte> data)
		{
			return string.Join(" ", data.Select(b => b.ToString("X2")));
		}

		#endregion
	}
}
