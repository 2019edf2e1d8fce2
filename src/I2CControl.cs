/*
 * Drives a serial-attached I2C device as a COM-visible component. Open starts a receive thread
 * that runs a startup handshake and then decodes the device's binary stream byte by byte into
 * messages, timestamps, triggers and slave requests, raising I2CMessage, Trigger, Status and Slave
 * from that thread. Transmit and Request queue master messages in TxBuffer; the first is written
 * at once, and each later one is written when the decoder ends a message it marked as
 * master-written, while START_BYTE codes make SendNextData refill a device buffer 16 bytes at a
 * time. Trigger type, acknowledge detect, pull-ups and bus speed live in local copies of the
 * device's setting bytes, so they can be set before Open and are sent by the handshake. Properties
 * such as Address, Len, Read and TimeStamp all show the last decoded message.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;

namespace I2CClass{
	/// <summary>
	/// The fixed Guid and ProgId identify the class to COM clients; with ClassInterfaceType.None
	/// they see only II2CClass, and I2CEvents is exposed as the event source interface.
	/// </summary>
	[Guid("EAA4976A-ED1E-AD1E-BC0B-E474F4C3C831")]
	[ProgId("I2CControl")]
	[ComVisible(true)]
	[ComDefaultInterface(typeof(II2CClass))]
	[ClassInterface(ClassInterfaceType.None)]
	[ComSourceInterfaces(typeof(I2CEvents))]
    public class I2CControl: Component, II2CClass
    {
		#region variable decleration

		//Command Codes
		private const byte BINARY_SET_BINARY_MODE = 0xE2;
		/// <summary>
		/// Write commands carry a count in their low nibble: as every use below shows,
		/// I2C_TOOL_WRITE_DATA+n is followed by a register address and n+1 values, and
		/// I2C_TOOL_WRITE_TX_DATA+n by a buffer offset and n+1 data bytes.
		/// </summary>
		private const byte I2C_TOOL_WRITE_DATA = 0xA0;
		private const byte I2C_TOOL_WRITE_TX_DATA = 0xB0;
		private const byte I2C_TOOL_BINARY_GET_ACK = 0xC5;
		private const byte BINARY_RESET_CMD = 0x11;
		private const byte BINARY_PULL_UP_ON_CMD = 0x90;
		private const byte BINARY_PULL_UP_OFF_CMD = 0x91;
		private const byte BINARY_I2C_RESET_CMD = 0x12;
		private const byte BINARY_SEND_STOP_CONDITION = 0x73;

		//Variable Addresses
		private const byte I2C_TX_ADDRESS_ARRAY_AD = 0x90;
		/// <summary>
		/// Register addresses sent as the second byte of a write; the ARRAY ones are bases indexed
		/// by buffer slot, with slot 0 for master writes, 1 to 4 for slaves and 7 for the trigger
		/// match sequence.
		/// </summary>
		private const byte I2C_TX_BUFF_LEN_ARRAY_AD = 0x88;
		private const byte I2C_TX_ADDRESS_USED_AD = 0x40;
		private const byte I2C_SL_ADDRESS_USED_AD = 0x41;
		private const byte I2C_TX_LENGTH_PAGE_COUNT_AD = 0x42;
		private const byte I2C_RX_ADDRESS_AD = 0x44;
		private const byte I2C_RX_LEN_POS_AD = 0x45;
		private const byte I2C_RX_LENGTH_AD = 0x46;
		private const byte I2C_RX_LEN_OFFSET_AD = 0x48;
		private const byte I2C_VOLATILE_BITS_AD = 0x49;
		private const byte I2C_NON_VOLATILE_BITS_AD = 0x4a;
		private const byte I2C_BAUD_RATE_AD = 0x4B;
		private const byte I2C_CURRENT_TX_LENGTH_AD = 0x4C;
		private const byte I2C_REPEATED_START_WRITE = 0x4D;
		private const byte I2C_CURRENT_TXRX_LENGTH_AD = 0x80;

		//Masks
		private const byte I2C_TRIGGER_ON_MATCH = 0x01;
		/// <summary>
		/// These bits are kept in I2cVolatileBits and written to I2C_VOLATILE_BITS_AD;
		/// I2C_USING_SLAVE_ADDRESSES is also set in the non-volatile byte.
		/// </summary>
		private const byte I2C_TRIGGER_MATCH_SEQ_VALID = 0x02;
		private const byte I2C_TRIGGER_MATCH_REQ_START = 0x04;
		private const byte I2C_MASTER_RX_BUS_HOLD = 0x08;
		private const byte I2C_MASTER_RECEIVE_ENABLED = 0x20;
		private const byte I2C_MASTER_RX_READ_LENGTH = 0x40;
		private const byte I2C_USING_SLAVE_ADDRESSES = 0x80;
		/// <summary>
		/// These bits are kept in I2cNonVolatileBits. I2C_ACK_SLOW_INTERRUPT is the same bit as
		/// I2C_USING_SLAVE_ADDRESSES, which is why SlaveDisable and AckDetect each check the other
		/// feature before clearing it.
		/// </summary>
		private const byte I2C_TRIGGER_ON_SLAVE = 0x01;
		private const byte I2C_TRIGGER_ON_WRITE = 0x02;
		private const byte I2C_TRIGGER_INPUT_PLUS = 0x04;
		private const byte I2C_TRIGGER_INPUT_MINUS = 0x08;
		private const byte I2C_TRIGGER_ENABLE = 0x10;
		private const byte I2C_TRIGGER_INVERT_POLARITY = 0x20;
		private const byte I2C_ACK_DETECT = 0x40;
		private const byte I2C_ACK_SLOW_INTERRUPT = 0x80;

		/// <summary>
		/// Bus speed is sent as a divisor of this clock: 8000000 / 50000 gives 160, written as 256
		/// - 160 = 96 by the (byte)(0-BaudRate) steps.
		/// </summary>
		private const float I2C_TX_BAUD_CLOCK = 8000000;
		private const byte I2C_TRIGGER_MATCH_BUFFER = 0x07; //buffer slot used for the trigger match sequence

		/// <summary>
		/// Set by the DataReceived handler to wake serialPortRx; being static, it is shared by
		/// every instance of the class.
		/// </summary>
		private static System.Threading.ManualResetEvent DataRx = new System.Threading.ManualResetEvent(false);

		/// <summary>
		/// STATUS reads a code byte, TIME the low 7 time bits that follow some codes, DATA the
		/// packed message septets, and ABS_TIME skips one byte.
		/// </summary>
		enum DECODE_STATE
		{
			STATUS,
			TIME,
			DATA,
			ABS_TIME
		}

		/// <summary>
		/// Startup handshake states of serialPortRx, walked from RX_INIT to RX_DATA after each
		/// Open.
		/// </summary>
		enum RX_STATE
		{
			RX_INIT,
			RX_TYPE,
			RX_VERSION,
			RX_BAUD_ECHO,
			RX_BAUD_CONFIRM,
			RX_DATA
		}

		private System.ComponentModel.IContainer components;
		private System.IO.Ports.SerialPort serialPort1;
		/// <summary>
		/// A Windows Forms timer, so its Tick runs on the message loop of the thread that created
		/// the control; Open uses it for a single tick 100 ms later.
		/// </summary>
		private System.Windows.Forms.Timer timer2;
	
		/// <summary>
		/// MsgBuf collects the bytes of the message being decoded; MsgBuf[0] is taken as the
		/// address byte, so Len counts it too. AckBuf[k] stays true unless a NACK code followed
		/// byte k.
		/// </summary>
		private byte[]          MsgBuf = new byte[65536];
		private bool[]			AckBuf = new bool[65536];
		
		private int				I2CAddress;
		private int				I2CLen;
		private bool			I2CRepeatedStart;
		private bool			I2CNextRepeatedStart;
		private bool			I2CStopCondition;
		private bool			I2CTriggerDirection;
		/// <summary>
		/// I2CLineStatus gathers TRIGGER (1) and TRIGGER_INVERSE (2) codes between LINE_STATUS
		/// codes; LastLineStatus is the value seen at the previous LINE_STATUS, so Status is raised
		/// only on a change.
		/// </summary>
		private byte			LastLineStatus;
		private byte			I2CLineStatus;
		private byte			Type;
		private byte			Version;
		private byte			MsgStatus;
		private byte			Data_Byte_No;	
		private int				MsgLen;
		private DateTime		ConnectionTime;
		/// <summary>
		/// MessageTime and MessageEndTime are milliseconds after ConnectionTime, built up from the
		/// time bits in the stream; only InitControl resets them.
		/// </summary>
		private double			MessageTime;
		private double			MessageEndTime;
		/// <summary>
		/// True while the current message is a master write; when such a message ends the decoder
		/// calls VerifyTransmitTx to send the next queued message.
		/// </summary>
		private bool			MasterTx;

		/// <summary>
		/// Local copies of the device's volatile and non-volatile setting bytes; each setter
		/// changes a copy and then writes the whole byte, so the copies must match what was last
		/// sent.
		/// </summary>
		private byte			I2cVolatileBits;
		private byte			I2cNonVolatileBits;
		/// <summary>
		/// One bit per buffer slot: bit 0 for the master slot in I2cTxAddrUsed, bits 1 to 4 for the
		/// slaves in I2cSlAddrUsed.
		/// </summary>
		private byte			I2cTxAddrUsed;
		private byte			I2cSlAddrUsed;
		/// <summary>
		/// SlaveTransmitPageCount holds the 32-byte page count of a long slave buffer until it is
		/// written; SlaveTransmit is the slot whose buffer SlaveBufferInit reloads when the message
		/// ends, 0 for none; GetSlaveDataPending is a slave number whose data request waits until
		/// after the next I2CMessage.
		/// </summary>
		private short			SlaveTransmitPageCount;
		private byte			SlaveTransmit;
		private byte			GetSlaveDataPending;

		/// <summary>
		/// Four slave slots; index i is public Number i+1 and device buffer slot i+1. Addresses are
		/// stored with bit 0 cleared, so 0xFF never matches a real address and marks a free slot.
		/// </summary>
		private SLAVE[]         SlaveDevice = new SLAVE[4];
		private bool            I2CPullups;
		private bool			I2CAckDetect;
		/// <summary>
		/// Set after writes that change trigger or slave bits so the next trigger report is dropped
		/// unless an input-edge trigger type is chosen; any trigger report clears it.
		/// </summary>
		private bool			IgnoreTrigger;

		/// <summary>
		/// Queue of pending master messages; its busy flag is true from the time a message is
		/// written until VerifyTransmitTx runs.
		/// </summary>
		private MasterTXBuffer  TxBuffer = new MasterTXBuffer(4096);
		/// <summary>
		/// _SlaveRequest and _SlaveNumber are set only while a Slave handler runs, so the handler
		/// and SlaveBufferInit can tell a device data request from a finished slave message.
		/// </summary>
		private bool			_SlaveRequest;
		private byte			_SlaveNumber;

		/// <summary>
		/// LastI2CBusSpeed is the speed last sent with a transmit; a differing I2CBusSpeed makes
		/// the next TransmitRXMsg or TransmitTXMsg prepend a baud write. Both start at 50000, so
		/// none is sent until TransmitBusSpeed changes it.
		/// </summary>
		private int				I2CBusSpeed = 50000;
		private int				LastI2CBusSpeed = 50000;

		private RX_STATE		rx_state;
		private TriggerType		I2CTriggerSetting;
		private Thread			SerialRx;

		/// <summary>
		/// These events are raised on the serialPortRx thread, not the caller's; handlers read the
		/// message through this control's properties.
		/// </summary>
		public event EventHandler I2CMessage;
		public event EventHandler Trigger;
		public event EventHandler Status;
		public event EventHandler Slave;

        #endregion

		#region Constructor

        /// <summary>
        /// Initializes a new instance of the I2CControl class.
        /// </summary>
        public I2CControl()
        {
			// InitControl runs first and touches only fields, not the serial port.
			InitControl();
            InitializeComponent();
        }

		/// <summary>
		/// Resets the decoded message, device bits and handshake state and marks all four slave
		/// slots free with 0xFF. I2CPullups, I2CAckDetect, I2CTriggerSetting and the bus speeds are
		/// left as they are so Open can apply them again.
		/// </summary>
		private void InitControl()
		{
			I2CAddress = 0;
			I2CLen = 0;
			I2CRepeatedStart = false;
			I2CStopCondition = false;
			I2CTriggerDirection = false;
			LastLineStatus = 0;
			I2CLineStatus = 0;
			Type = 0;
			Version = 0;
			MsgStatus = 0;
			Data_Byte_No = 0;
			MsgLen = 0;
			MessageTime = 0;
			MessageEndTime = 0;

			I2cVolatileBits = 0;
			I2cNonVolatileBits = 0;
			
			SlaveDevice[0].Address = 0xFF;
			SlaveDevice[1].Address = 0xFF;
			SlaveDevice[2].Address = 0xFF;
			SlaveDevice[3].Address = 0xFF;

			rx_state = RX_STATE.RX_INIT;
		}

        /// <summary>
        /// Initializes a new instance of the I2CControl class.
        /// </summary>
        /// <param name="container">The IContainer to which I2CControl will add itself.</param> 
        public I2CControl(System.ComponentModel.IContainer container)
        {
            // This constructor does not call InitControl, so the slave slots keep their default
            // Address until Open calls it.
            container.Add(this);
            InitializeComponent();
        }

		/// <summary>
		/// Disposing components also disposes serialPort1 and timer2, which InitializeComponent
		/// created inside that container.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if(disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Sets up the port at 115200 baud with DTR and RTS raised and a 100 ms write timeout;
		/// DataReceived only wakes the receive thread, and the timer sends the binary mode command.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
			this.timer2 = new System.Windows.Forms.Timer(this.components);
			this.serialPort1.BaudRate = 115200;
			this.serialPort1.DtrEnable = true;
			this.serialPort1.RtsEnable = true;
			this.serialPort1.WriteTimeout = 100;
			this.serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPort1_DataReceived);
			this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
		}

		#endregion

		#region COM Port settings
		public string PortName
		{
			get{return serialPort1.PortName;}
			// Setting the name of an open port is ignored.
			set{if(!serialPort1.IsOpen){serialPort1.PortName = value;}}
		}

		#endregion

		#region Address = I2CAddress field
		[Browsable(false)]
		[ComVisible(true)]
		public int Address
        {
            get{return I2CAddress;}
        }
		#endregion

		#region DeviceType = Type field
		[Browsable(false)]
		public DeviceType DeviceType
        {
            get{return (DeviceType)Type;}
        }
		[Browsable(false)]
		public float DeviceVersion
		{
			// The version byte holds its two parts in the nibbles: 0x23 gives 2 + 3 * 0.1 = 2.3.
			get{return (Version>>4) + (Version&0x0f)*0.1f;}
		}

		#endregion

		#region Len = I2CLen field
		[Browsable(false)]
		public int Len
        {
            get{return I2CLen;}
        }
		#endregion

		#region LineStatus = I2CLineStatus field
		[Browsable(false)]
		public LineStutus LineStatus
        {
			// Trigger bits gathered since the last LINE_STATUS code; they are cleared right after
			// the Status handler returns.
			get{return (LineStutus)I2CLineStatus;}
        }
		#endregion

		#region Port control

		/// <summary>
		/// The setters below run while the port is still closed, so they only rebuild the bit
		/// copies and the handshake sends them; then the port opens, the receive thread starts and
		/// the timer sends the binary mode command 100 ms later. An already open port is left
		/// alone.
		/// </summary>
		public void Open()
		{
			if(!serialPort1.IsOpen)
			{
				InitControl();
				// InitControl clears the device bits; the trigger and acknowledge settings set them again.
				TriggerType = I2CTriggerSetting;
				AckDetect = I2CAckDetect;
				serialPort1.Open();
				SerialRx = new Thread(serialPortRx);
				SerialRx.Start();
				timer2.Interval = 100;
				timer2.Enabled = true;
			}
		}

		#region Receive Data
		private void serialPort1_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
		{
			// Only signals; all reading is done on the serialPortRx thread.
			DataRx.Set();
		}

		/// <summary>
		/// Receive loop on its own thread until the port closes: it reads up to 1024 bytes when any
		/// are buffered, otherwise waits up to 100 ms on DataRx, and feeds each byte through the
		/// handshake states and then DecodeBinaryData. A read exception counts as no data.
		/// </summary>
		private void serialPortRx()
		{
			int len, i;
			byte[] msg = new byte[1024];
			byte[] tx_msg = new byte[8];

			while(serialPort1.IsOpen)
			{
				try{
					if(serialPort1.BytesToRead>0)
					{
						len = serialPort1.Read(msg, 0, 1024);
					}
					else
					{
						// The timeout keeps the loop rechecking IsOpen when no DataReceived
						// arrives; Reset rearms the event for the next wait.
						DataRx.WaitOne(new TimeSpan(0,0,0,0,100));
						DataRx.Reset();
						len = 0;
					}
				}
				catch(System.SystemException)
				{
					len = 0;
				}

				for(i=0; i<len; i++)
				{
					byte rx_byte = msg[i];
					switch(rx_state)
					{
						// Every byte before the startup code is dropped.
						case RX_STATE.RX_INIT:
							if(rx_byte!=0xF0) //RESET_STARTUP
							{
								continue;
							}
							rx_state = RX_STATE.RX_TYPE;
							continue;
						case RX_STATE.RX_TYPE:
							Type = rx_byte;
							rx_state = RX_STATE.RX_VERSION;
							continue;
						case RX_STATE.RX_VERSION://Transmit baud rate
							Version = rx_byte;
							// Sends the ASCII text b115 and a carriage return, then waits for two
							// carriage returns back before going on.
							tx_msg[0] = (byte)'b';
							tx_msg[1] = (byte)'1';
							tx_msg[2] = (byte)'1';
							tx_msg[3] = (byte)'5';
							tx_msg[4] = 0x0d;
							serialPort1.Write(tx_msg, 0, 5);
							rx_state = RX_STATE.RX_BAUD_ECHO;
							continue;
						case RX_STATE.RX_BAUD_ECHO://Wait to receive echo
							if(rx_byte!=0x0d) continue;
							rx_state = RX_STATE.RX_BAUD_CONFIRM;
							continue;
						case RX_STATE.RX_BAUD_CONFIRM://Wait to receive confirm
							if(rx_byte!=0x0d) continue;
							// The input-edge bits are set again from I2CTriggerSetting before the
							// settings are sent.
							switch(I2CTriggerSetting)
							{
								case TriggerType.InputEdge:
									I2cNonVolatileBits |= I2C_TRIGGER_INPUT_PLUS | I2C_TRIGGER_INPUT_MINUS;
									break;
								case TriggerType.InputRisingEdge:
									I2cNonVolatileBits |= I2C_TRIGGER_INPUT_PLUS;
									break;
								case TriggerType.InputFallingEdge:
									I2cNonVolatileBits |= I2C_TRIGGER_INPUT_MINUS;
									break;
							}

							// The speed goes out in a three-value write from the volatile
							// register: volatile bits, non-volatile bits, then 0 minus the
							// divisor.
							byte BaudRate = (byte)(I2C_TX_BAUD_CLOCK / I2CBusSpeed);

							//Send Volatile and Non-Volatile bytes
							tx_msg[0] = (byte)(I2C_TOOL_WRITE_DATA+2);
							tx_msg[1] = I2C_VOLATILE_BITS_AD;
							tx_msg[2] = I2cVolatileBits;
							tx_msg[3] = I2cNonVolatileBits;
							tx_msg[4] = (byte)(0-BaudRate);
							// The pull-up command is a separate one-byte command after the
							// three-value write.
							if(I2CPullups) 
								tx_msg[5] = BINARY_PULL_UP_ON_CMD;
							else
								tx_msg[5] = BINARY_PULL_UP_OFF_CMD;
							serialPort1.Write(tx_msg, 0, 6);
							// Raised once the settings are sent, so handlers can read DeviceType
							// and DeviceVersion.
							if(Status!=null) Status(new Object(), EventArgs.Empty);

							// The last carriage return ends the handshake; from here every byte
							// goes to DecodeBinaryData.
							tx_msg[0] = 0x0d;
							serialPort1.Write(tx_msg, 0, 1);
							rx_state = RX_STATE.RX_DATA;
							continue;
						case RX_STATE.RX_DATA:
							DecodeBinaryData(rx_byte);
							continue;
						default:
							continue;
					}
				}
			}
			// Reached when another thread has closed the port.
			serialPort1.Close();
		}

		//Decode Binary data
		private DECODE_STATE DecodeState;
		/// <summary>
		/// LastDecodeState is the state a trigger's TIME byte returns to. DecodeState starts at
		/// STATUS and InitControl does not reset it.
		/// </summary>
		private DECODE_STATE LastDecodeState;
		/// <summary>
		/// Decodes one stream byte. Bytes of 0x80 or more are codes whose high nibble picks the
		/// case and whose low bits carry time or flags; smaller bytes are time in TIME and packed
		/// data in DATA. A message is reported through I2CMessageEvent once its end time is known,
		/// and the ending code sets StopCondition and RepeatedStart.
		/// </summary>
		private void DecodeBinaryData(byte rx_byte)
		{
			int i_status;

			switch(DecodeState)
			{
				//Master status command
				case DECODE_STATE.STATUS :
					i_status = rx_byte & 0xf0;
					switch(i_status)
					{
						//Decode Write
						case 0x80 :
							// Start of an address phase: bits 0 to 2 are upper time bits (times
							// 128) and bit 3 marks a master write. For 0x8A, 2 << 7 = 256 ms is
							// added and MasterTx is set; a following time byte 0x05 adds 5 more.
							MsgStatus = rx_byte;
							MsgLen = 0;
							Data_Byte_No = 0;
							MessageTime += (rx_byte & 0x07) << 7;
							if((rx_byte&0x08) == 0x08)	
								MasterTx = true;
							else
								MasterTx = false;
							DecodeState = DECODE_STATE.TIME;
							break;
						//Decode Read
						case 0xc0 :
							// Read and data-write starts carry four low time bits directly and go
							// straight to DATA with AckBuf[0] preset.
							MsgStatus = rx_byte;
							MsgLen = 0;
							Data_Byte_No = 0;
							MessageTime += rx_byte & 0x0f;
							MasterTx = false;
							AckBuf[0] = true;
							DecodeState = DECODE_STATE.DATA;
							break;
						//Decode DataWrite
						case 0xe0 :
							MsgStatus = rx_byte;
							MsgLen = 0;
							Data_Byte_No = 0;
							MessageTime += rx_byte & 0x0f;
							MasterTx = true;
							AckBuf[0] = true;
							DecodeState = DECODE_STATE.DATA;
							break;
						//Trigger, time follows
						case 0xA0 :
							// A trigger report: its upper time bits are added here, and after the
							// TIME byte the decoder returns to STATUS through LastDecodeState.
							MsgStatus = rx_byte;
							MessageTime += (rx_byte & 0x07) << 7;
							LastDecodeState = DecodeState;
							DecodeState = DECODE_STATE.TIME;
							break;
						//Get slave data
						case 0xB0 :
							// The device asks for slave data now, so the Slave handler runs before
							// this byte is finished.
							GetSlaveData((byte)(rx_byte&0x07));
							MsgStatus = rx_byte;
							break;

						//Decode ACK_TIMEOUT or NACK_TIMEOUT from no response from master
						case 0xF0 :
							switch(rx_byte)
							{
								//fall ACK_TIMEOUT
								case 0xf4 :
								//fall NACK_TIMEOUT
								case 0xf8 :
									break;
								//fall SLAVE_ACK_FAULT
								case 0xf3 :
									MsgStatus = rx_byte;
									break;
								//fall LINE_STATUS
								case 0xf1 :
									// Each LINE_STATUS code counts one second; Status fires only
									// when the trigger bits gathered since the previous one
									// differ, and clearing them starts the next period.
									MessageTime += 1000;
									if(I2CLineStatus != LastLineStatus)
									{
										if(Status!=null) Status(new Object(), EventArgs.Empty);
										LastLineStatus = I2CLineStatus;
									}
									I2CLineStatus = 0;
									break;
								//fall ABS_TIME
								case 0xf2 :
									MsgStatus = rx_byte;
									DecodeState = DECODE_STATE.ABS_TIME;
									break;
								//fall START_BYTE
								case 0xf5 :
									// The device is ready for more transmit data.
									SendNextData();
									MsgStatus = rx_byte;
									break;
								//fall TRIGGER
								case 0xf6 :
									I2CLineStatus |= 1;
									break;
								//fall TRIGGER_INVERSE
								case 0xf7 :
									I2CLineStatus |= 2;
									break;
								//fall PROTOCOL_ERROR
								case 0xf9 :
									// A protocol error is reported as an empty message with
									// address 0 and a stop, its time moved up to at least the
									// wall-clock time since ConnectionTime.
									I2CAddress = 0;
									I2CLen = 0;
									MasterTx = true;
									I2CStopCondition = true;
									TimeSpan ts = DateTime.Now - ConnectionTime;
									if(MessageTime<ts.TotalMilliseconds) MessageTime = ts.TotalMilliseconds;
									MessageEndTime = MessageTime;
									I2CMessageEvent();
									MsgStatus = rx_byte;
									break;
							}
							break;
					}
					break;
				case DECODE_STATE.TIME :
					// Low 7 time bits for the code held in MsgStatus; a byte of 0x80 or more here
					// is itself a code.
					if(rx_byte < 0x80)
					{
						i_status = MsgStatus & 0xf0;
						switch(i_status)
						{
							//fall WRITE Repeated Start
							case 0x80 :
								// A repeated start reported earlier in DATA (I2CNextRepeatedStart)
								// is closed here. The low time bits are known only now, so the
								// previous message is reported at this point. MessageTime is then
								// moved back by rx_byte, because the line after this block adds it
								// again for the new message.
								if(I2CNextRepeatedStart)
								{
									I2CAddress = MsgBuf[0];
									I2CLen = MsgLen;
									I2CStopCondition = false;
									MessageEndTime += rx_byte;
									I2CMessageEvent();
									I2CNextRepeatedStart = false;
									if((MsgStatus&0x08) == 0x08)
										MasterTx = true;
									else
										MasterTx = false;
									I2CRepeatedStart = true;
									MessageTime = MessageEndTime - rx_byte;
									//Init SlaveTransmit buffer
									if(SlaveTransmit>0)
									{
										SlaveBufferInit((byte)(SlaveTransmit-1));
										SlaveTransmit = 0;
									}
								}
								MessageTime += rx_byte;
								MsgLen = 0;
								Data_Byte_No = 0;
								AckBuf[0] = true;
								DecodeState = DECODE_STATE.DATA;
								break;
							//fall WRITE
							case 0x90 :
								// Stop: the message ends after these low time bits, and the end of
								// a master write lets the transmit queue move on.
								I2CAddress = MsgBuf[0];
								I2CLen = MsgLen;
								I2CStopCondition = true;
								MessageEndTime = MessageTime + rx_byte;
								I2CMessageEvent();
								I2CRepeatedStart = false;
								MessageTime += rx_byte;
								if(MasterTx)
								{
									MasterTx = false;
									VerifyTransmitTx();
								}
								//Init SlaveTransmit buffer
								if(SlaveTransmit>0)
								{
									SlaveBufferInit((byte)(SlaveTransmit-1));
									SlaveTransmit = 0;
								}
								AckBuf[0] = true;
								DecodeState = DECODE_STATE.STATUS;
								break;
							//Trigger
							case 0xA0 :
								// Input-edge triggers are always reported; other types are dropped
								// once after a write that set IgnoreTrigger. Bit 3 of the code
								// gives TriggerDirection.
								if(I2CTriggerSetting==TriggerType.InputEdge || 
									I2CTriggerSetting==TriggerType.InputRisingEdge ||
									I2CTriggerSetting==TriggerType.InputFallingEdge ||
									!IgnoreTrigger)
								{
									MessageTime += rx_byte;
									if((MsgStatus&0x08) == 0x08)
										I2CTriggerDirection = true;
									else
										I2CTriggerDirection = false;
									if(Trigger != null) Trigger(this, EventArgs.Empty);
								}
								IgnoreTrigger = false;
								DecodeState = LastDecodeState;
								break;
							default :
								DecodeState = DECODE_STATE.STATUS;
								break;
						}
					}
					else
					{
						// A code inside TIME: ABS_TIME skips its byte, 0xF3 stays in TIME, and any
						// other code drops the pending time byte.
						switch(rx_byte)
						{
							case 0xB0 : GetSlaveDataPending = (byte)(rx_byte&0x07); 
								break;
							case 0xF2 : DecodeState = DECODE_STATE.ABS_TIME; 
								break;
							case 0xF3 : 
								break;
							default : 
								DecodeState = DECODE_STATE.STATUS; 
								break;
						}
					}
					break;
				case DECODE_STATE.DATA:
					if(rx_byte < 0x80)
					{
						// Each data byte carries 7 bits, and eight of them fill seven message
						// bytes. The first is shifted left by 1; each later one completes the open
						// byte with its top bits and starts the next with the rest. For 0x7F then
						// 0x40, MsgBuf[0] = 0xFE | (0x40 >> 6) = 0xFF.
						if(Data_Byte_No == 0)
						{
							MsgBuf[MsgLen] = (byte)(rx_byte<<(Data_Byte_No+1));
							Data_Byte_No++;
						}
						else if(Data_Byte_No == 7)
						{
							// The eighth septet fills the low 7 bits left open by the seventh,
							// which kept only 1 bit after its shift by 7.
							MsgBuf[MsgLen] |= rx_byte;
							MsgLen++;
							Data_Byte_No = 0;
							AckBuf[MsgLen-1] = true;
						}
						else
						{
							MsgBuf[MsgLen] |= (byte)(rx_byte >> (7-Data_Byte_No));
							MsgLen++;
							MsgBuf[MsgLen] = (byte)(rx_byte<<(Data_Byte_No+1));
							Data_Byte_No++;
							AckBuf[MsgLen-1] = true;
						}
					}
					else
					{
						i_status = rx_byte & 0xf0;
						switch(i_status)
						{
							//fall WRITE Repeated Start
							case 0x80 :
								// Repeated start: the message is only noted here and is reported
								// in TIME once the low time bits arrive.
								I2CAddress = MsgBuf[0];
								I2CLen = MsgLen;
								MessageEndTime = MessageTime + ((rx_byte & 0x07) << 7);
								I2CNextRepeatedStart = true;
								MsgStatus = rx_byte;
								LastDecodeState = DecodeState;
								DecodeState = DECODE_STATE.TIME;
								break;
							//fall WRITE
							case 0x90 :
								// Stop: end time gets the upper bits here and the report waits for
								// the TIME byte.
								MessageEndTime = MessageTime + ((rx_byte & 0x0f) << 7);
								I2CAddress = MsgBuf[0];
								I2CLen = MsgLen;
								I2CStopCondition = true;
								MsgStatus = rx_byte;
								DecodeState = DECODE_STATE.TIME;
								break;
							//fall WRITE_END
							case 0xd0 :
								// End with stop: the four low time bits close the message, which
								// is reported now.
								MessageEndTime = MessageTime + (rx_byte & 0x0f);
								I2CAddress = MsgBuf[0];
								I2CLen = MsgLen;
								I2CStopCondition = true;
								I2CMessageEvent();
								I2CRepeatedStart = false;
								MessageTime = MessageEndTime;
								if(MasterTx)
								{
									MasterTx = false;
									VerifyTransmitTx();
								}
								//Init SlaveTransmit buffer
								if(SlaveTransmit>0)
								{
									SlaveBufferInit((byte)(SlaveTransmit-1));
									SlaveTransmit = 0;
								}
								DecodeState = DECODE_STATE.STATUS;
								break;
							//fall READ
							case 0xc0 :
								// A new read or data-write start ends the current message without
								// a stop and begins the next as a repeated start.
								MessageEndTime = MessageTime + (rx_byte & 0x0f);
								I2CAddress = MsgBuf[0];
								I2CLen = MsgLen;
								I2CStopCondition = false;
								I2CMessageEvent();
								//Init SlaveTransmit buffer
								if(SlaveTransmit>0)
								{
									SlaveBufferInit((byte)(SlaveTransmit-1));
									SlaveTransmit = 0;
								}
								I2CRepeatedStart = true;
								MessageTime = MessageEndTime;
								MsgLen = 0;
								Data_Byte_No = 0;
								MasterTx = false;
								MsgStatus = rx_byte;
								AckBuf[0] = true;
								DecodeState = DECODE_STATE.DATA;
								break;
							//fall DATAWRITE
							case 0xe0 :
								MessageEndTime = MessageTime + (rx_byte & 0x0f);
								I2CAddress = MsgBuf[0];
								I2CLen = MsgLen;
								I2CStopCondition = false;
								I2CMessageEvent();
								//Init SlaveTransmit buffer
								if(SlaveTransmit>0)
								{
									SlaveBufferInit((byte)(SlaveTransmit-1));
									SlaveTransmit = 0;
								}
								I2CRepeatedStart = true;
								MessageTime = MessageEndTime;
								MsgLen = 0;
								Data_Byte_No = 0;
								MasterTx = true;
								MsgStatus = rx_byte;
								AckBuf[0] = true;
								DecodeState = DECODE_STATE.DATA;
								break;
							//Master sending next data
							case 0xA0 :
								// More data of the same message follows; only the time moves on.
								MessageTime += (rx_byte & 0x07) << 7;
								MsgStatus = rx_byte;
								DecodeState = DECODE_STATE.DATA;
								break;
							//Get slave data at end of word
							case 0xB0 :
								GetSlaveDataPending = (byte)(rx_byte&0x07);
								break;
							//Decode ACK_TIMEOUT or NACK_TIMEOUT from no response from master
							case 0xF0 :
								switch(rx_byte)
								{
									//fall ABS_TIME
									case 0xf2 :
										DecodeState = DECODE_STATE.ABS_TIME;
										break;
									//fall NACK
									case 0xf3 :
										// NACK marks the last completed byte.
										AckBuf[MsgLen-1] = false;
										break;
									//fall START_BYTE
									case 0xf5 :
										SendNextData();
										break;
									//fall LINE_STATUS
									case 0xf1 :
										MessageTime += 1000;
										break;
									//fall TRIGGER
									case 0xf6 :
										break;
									//fall TRIGGER_INVERSE
									case 0xf7 :
										break;
									//fall ACK_TIMEOUT
									case 0xf4 :
										break;
									//fall NACK_TIMEOUT
									case 0xf8 :
										// NACK timeout ends the message now, with no extra time
										// and no stop.
										MessageEndTime = MessageTime + 0;
										I2CAddress = MsgBuf[0];
										I2CLen = MsgLen;
										I2CStopCondition = false;
										I2CMessageEvent();
										I2CRepeatedStart = false;
										MessageTime = MessageEndTime;
										if(MasterTx)
										{
											MasterTx = false;
											VerifyTransmitTx();
										}
										//Init SlaveTransmit buffer
										if(SlaveTransmit>0)
										{
											SlaveBufferInit((byte)(SlaveTransmit-1));
											SlaveTransmit = 0;
										}
										DecodeState = DECODE_STATE.STATUS;
										break;
								}
								break;
							default : 
								DecodeState = DECODE_STATE.STATUS;
								break;

						}
					}
					break;
				case DECODE_STATE.ABS_TIME :
					// The absolute time byte is consumed and not used.
					DecodeState = DECODE_STATE.STATUS;
					break;
				default :
					DecodeState = DECODE_STATE.STATUS;
					break;
			}
		}

		//Comm port control
		private void timer2_Tick(object sender, EventArgs e)
		{
			// Runs once: it disables itself, puts the device into binary mode and sets
			// ConnectionTime, the base of every timestamp.
			timer2.Enabled = false;
			byte[] msg = new byte[1];
			msg[0] = BINARY_SET_BINARY_MODE;
			serialPort1.Write(msg, 0, msg.Length);
			ConnectionTime = DateTime.Now;
		}

		#endregion

		[Browsable(false)]
		public bool IsOpen
		{
			get
			{
				if(serialPort1.IsOpen)
				{
					return true;
				}
                
				return false;
			}
		}

		#region Read
		public int outRead(out byte[] msg)
		{
			// Hands out the internal buffer itself, which the receive thread keeps writing; the
			// return value is the current length.
			msg = MsgBuf;
			return (MsgLen);
		}

		/// <summary>
		/// Copies at most msg.Length bytes of the last message and returns the count copied.
		/// </summary>
		public int Read([Out] byte[] msg)
		{
			int i;
			for(i=0; i<MsgLen; i++)
			{
				if(i+1 > msg.Length) break;
				msg[i] = MsgBuf[i];
			}
			return(i);
		}
		/// <summary>
		/// Also copies each byte's acknowledge flag; the shorter of the two arrays limits the
		/// count.
		/// </summary>
		public int Read([Out] byte[] msg, [Out] bool[] acks)
		{
			int i;
			for(i=0; i<MsgLen; i++)
			{
				if(i+1 > msg.Length  ||  i+1 > acks.Length) break;
				msg[i] = MsgBuf[i];
				acks[i] = AckBuf[i];
			}
			return(i);
		}
		#endregion

		[Browsable(false)]
		public bool RepeatedStart
		{
			// True when the reported message began with a repeated start rather than after a stop.
			get{return I2CRepeatedStart;}
		}

		public void Close()
		{
			if(serialPort1.IsOpen)
			{
				// The receive thread is aborted before the port closes.
				SerialRx.Abort();
				serialPort1.Close();
			}
		}

		#region TimeStamp
		[Browsable(false)]
		public DateTime TimeStamp
		{
			get
			{
				return ConnectionTime.AddMilliseconds(MessageTime);
			}
		}

		[Browsable(false)]
		public long msTimeStamp
		{
			get
			{
				DateTime dt = ConnectionTime.AddMilliseconds(MessageTime);
				// Milliseconds from the DateTime built here to that time, with no time-zone
				// conversion of the local ConnectionTime.
				TimeSpan ts = dt - new DateTime(1970,1,1);
				return (long)ts.TotalMilliseconds;
			}
		}

		#endregion

		#region Port names
		public string[] GetPortNames()
		{
			return System.IO.Ports.SerialPort.GetPortNames();
		}
		#endregion

		#region Stop condition
		[Browsable(false)]
		public bool StopCondition
		{
			get{return I2CStopCondition;}
		}
		#endregion

		#region Triggers
		/// <summary>
		/// Clears the trigger-source and enable bits first so types never combine, then sets those
		/// of the new type; the match, slave and master output types also set IgnoreTrigger. With
		/// the port closed only the copies change and the handshake sends them.
		/// </summary>
		public TriggerType  TriggerType
		{
			get { return I2CTriggerSetting; }
			set 
			{
				//clear trigger match bit
				I2cVolatileBits = (byte)(I2cVolatileBits & ~I2C_TRIGGER_ON_MATCH);
				//clear trigger enable, input and source bits
				I2cNonVolatileBits = (byte)(I2cNonVolatileBits & ~(I2C_TRIGGER_ENABLE|I2C_TRIGGER_INPUT_MINUS|I2C_TRIGGER_INPUT_PLUS|I2C_TRIGGER_ON_WRITE|I2C_TRIGGER_ON_SLAVE));
				I2CTriggerSetting = value;
				switch(value)
				{
					case TriggerType.None :
						break;
					case TriggerType.InputEdge :
						I2cNonVolatileBits |= I2C_TRIGGER_INPUT_PLUS | I2C_TRIGGER_INPUT_MINUS;
						break;
					case TriggerType.InputRisingEdge :
						I2cNonVolatileBits |= I2C_TRIGGER_INPUT_PLUS;
						break;
					case TriggerType.InputFallingEdge :
						I2cNonVolatileBits |= I2C_TRIGGER_INPUT_MINUS;
						break;
					case TriggerType.OutputHighOnMatch :
						I2cVolatileBits |= I2C_TRIGGER_ON_MATCH | I2C_TRIGGER_MATCH_SEQ_VALID;
						I2cNonVolatileBits |= I2C_TRIGGER_ENABLE;
						I2cNonVolatileBits &= unchecked((byte)~I2C_TRIGGER_INVERT_POLARITY);
						IgnoreTrigger = true;
						break;
					case TriggerType.OutputLowOnMatch :
						I2cVolatileBits |= I2C_TRIGGER_ON_MATCH | I2C_TRIGGER_MATCH_SEQ_VALID;
						I2cNonVolatileBits |= I2C_TRIGGER_ENABLE | I2C_TRIGGER_INVERT_POLARITY;
						IgnoreTrigger = true;
						break;
					case TriggerType.OutputHighOnSlave :
						I2cNonVolatileBits |= I2C_TRIGGER_ENABLE | I2C_TRIGGER_ON_SLAVE;
						I2cNonVolatileBits &= unchecked((byte)~I2C_TRIGGER_INVERT_POLARITY);
						IgnoreTrigger = true;
						break;
					case TriggerType.OutputLowOnSlave :
						I2cNonVolatileBits |= I2C_TRIGGER_ENABLE | I2C_TRIGGER_ON_SLAVE | I2C_TRIGGER_INVERT_POLARITY;
						IgnoreTrigger = true;
						break;
					case TriggerType.OutputHighOnMaster :
						I2cNonVolatileBits |= I2C_TRIGGER_ENABLE | I2C_TRIGGER_ON_WRITE;
						I2cNonVolatileBits &= unchecked((byte)~I2C_TRIGGER_INVERT_POLARITY);
						IgnoreTrigger = true;
						break;
					case TriggerType.OutputLowOnMaster :
						I2cNonVolatileBits |= I2C_TRIGGER_ENABLE | I2C_TRIGGER_ON_WRITE | I2C_TRIGGER_INVERT_POLARITY;
						IgnoreTrigger = true;
						break;
					case TriggerType.OutputHigh :
						I2cNonVolatileBits |= I2C_TRIGGER_INVERT_POLARITY | I2C_TRIGGER_ENABLE;
						break;
					case TriggerType.OutputLow :
						I2cNonVolatileBits |= I2C_TRIGGER_ENABLE;
						I2cNonVolatileBits &= unchecked((byte)~I2C_TRIGGER_INVERT_POLARITY);
						break;
				}

				// Both bytes go in one two-value write from the volatile register.
				if(serialPort1.IsOpen)
				{
					byte[] msg = new byte[4];
					msg[0] = (byte)(I2C_TOOL_WRITE_DATA+1);
					msg[1] = I2C_VOLATILE_BITS_AD;
					msg[2] = I2cVolatileBits;
					msg[3] = I2cNonVolatileBits;
					serialPort1.Write(msg, 0, 4);
				}
			}
		}

		[Browsable(false)]
		public DateTime EndTimeStamp
		{
			get
			{
				return ConnectionTime.AddMilliseconds(MessageEndTime);
			}
		}

		[Browsable(false)]
		public long msEndTimeStamp
		{
			get
			{
				DateTime dt = ConnectionTime.AddMilliseconds(MessageEndTime);
				TimeSpan ts = dt - new DateTime(1970,1,1);
				return (long)ts.TotalMilliseconds;
			}
		}

		[Browsable(false)]
		public bool TriggerDirection
		{
			get{return I2CTriggerDirection;}
		}

		#endregion

		#region Transmit

		/// <summary>
		/// Queues a master message and writes it at once when nothing is in flight. Length is cast
		/// to short, RequestLength goes to I2C_CURRENT_TXRX_LENGTH_AD and any nonzero BusHold holds
		/// the bus. Bit 0 of Address chooses the read or write path in TransmitMsg.
		/// </summary>
		public void Transmit(byte Address, byte[] Data, uint Length, byte RequestLength, byte BusHold)
		{
			TX_MSG_ELEMENT	txMsg = new TX_MSG_ELEMENT();

			txMsg.Address = Address;
			txMsg.TxData = Data;
			txMsg.TxLength = (short)Length;
			txMsg.RequestLength = RequestLength;
			txMsg.HoldBus = BusHold==0?false:true;

			// The receive thread takes the next message from the queue, so both hold its lock.
			lock(TxBuffer)
			{
				TxBuffer.Add(txMsg);

				if(!TxBuffer.busy)
				{
					TransmitMsg(TxBuffer.get());
					TxBuffer.busy = true;
				}
			}
		}

		/// <summary>
		/// Called by the decoder when a master write ends: clears busy and writes the next queued
		/// message if there is one. It always returns true.
		/// </summary>
		private bool VerifyTransmitTx()
		{
			lock(TxBuffer)
			{
				TxBuffer.busy = false;
				if(!TxBuffer.empty())
				{
					TransmitNext();
					TxBuffer.busy = true;
				}
			}
			return true;
		}

		private void TransmitNext()
		{
			TransmitMsg(TxBuffer.get());
		}

		private void TransmitMsg(TX_MSG_ELEMENT TxMsg)
		{
			// Odd addresses take the read path.
			if((TxMsg.Address&1)==1)
				TransmitRXMsg(TxMsg);
			else
				TransmitTXMsg(TxMsg);
		}

		/// <summary>
		/// Writes the read setup as one six-value write from I2C_RX_ADDRESS_AD: address, length
		/// position, length high and low, offset and volatile bits, then 0x72. A zero RxLength sets
		/// I2C_MASTER_RX_READ_LENGTH and HoldBus sets I2C_MASTER_RX_BUS_HOLD.
		/// </summary>
		private void TransmitRXMsg(TX_MSG_ELEMENT TxMsg)
		{
			byte[] msg = new byte[64];
			byte msg_pos = 0;

			// A changed speed goes first in the same packet.
			if(LastI2CBusSpeed!=I2CBusSpeed)
			{
				byte BaudRate = (byte)(I2C_TX_BAUD_CLOCK / I2CBusSpeed);
				msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
				msg[msg_pos++] = I2C_BAUD_RATE_AD;
				msg[msg_pos++] = (byte)(0-BaudRate);

				LastI2CBusSpeed = I2CBusSpeed;
			}

			msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_DATA+5);
			msg[msg_pos++] = I2C_RX_ADDRESS_AD;
			msg[msg_pos++] = TxMsg.Address;
			msg[msg_pos++] = TxMsg.RxLengthPosition;
			msg[msg_pos++] = (byte)((TxMsg.RxLength>>8)&0xff);
			msg[msg_pos++] = (byte)((TxMsg.RxLength)&0xff);
			msg[msg_pos++] = TxMsg.RxOffset;
			
			I2cVolatileBits |= I2C_MASTER_RECEIVE_ENABLED;
			if(TxMsg.RxLength==0) I2cVolatileBits |= I2C_MASTER_RX_READ_LENGTH;
			else				  I2cVolatileBits &= unchecked((byte)~I2C_MASTER_RX_READ_LENGTH);
			if(TxMsg.HoldBus) I2cVolatileBits |= I2C_MASTER_RX_BUS_HOLD;
			else			  I2cVolatileBits &= unchecked((byte)~I2C_MASTER_RX_BUS_HOLD);

			msg[msg_pos++] = I2cVolatileBits;
			msg[msg_pos++] = 0x72;		//Trigger Transmit

			serialPort1.Write(msg, 0, msg_pos);
		}

		/// <summary>
		/// Loads slot 0 with the address, length and first data, then sets the repeated-start flag,
		/// request length and slot-used bit and sends 0x31. Up to 32 bytes go in at once; longer
		/// data sends only the first 16 and SendNextData sends the rest.
		/// </summary>
		private void TransmitTXMsg(TX_MSG_ELEMENT TxMsg)
		{
			if(!serialPort1.IsOpen) return;
			byte i;
			byte[] msg = new byte[64];
			byte msg_pos = 0;

			if(LastI2CBusSpeed!=I2CBusSpeed)
			{
				byte BaudRate = (byte)(I2C_TX_BAUD_CLOCK / I2CBusSpeed);
				msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
				msg[msg_pos++] = I2C_BAUD_RATE_AD;
				msg[msg_pos++] = (byte)(0-BaudRate);

				LastI2CBusSpeed = I2CBusSpeed;
			}


			msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
			msg[msg_pos++] = I2C_TX_ADDRESS_ARRAY_AD;
			msg[msg_pos++] = TxMsg.Address;
			msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
			msg[msg_pos++] = I2C_TX_BUFF_LEN_ARRAY_AD;

			// Over 32 bytes the length is sent as 0x80 plus its low five bits, so 70 becomes 0x86,
			// and the page count below carries the rest.
			if(TxMsg.TxLength>32)
				msg[msg_pos++] = (byte)(0x80 | (TxMsg.TxLength&0x1f));
			else
				msg[msg_pos++] = (byte)(TxMsg.TxLength&0xff);

			if(TxMsg.TxLength==0)
			{
				// An address-only write loads no data.
			}
			else if(TxMsg.TxLength<=16)
			{
				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+(TxMsg.TxLength-1));
				msg[msg_pos++] = 0;
				for(i=0; i<TxMsg.TxLength; i++)
					msg[msg_pos++] = TxMsg.TxData[i];
			}
			else if(TxMsg.TxLength<=32)
			{
				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+0x0f);
				msg[msg_pos++] = 0;
				for(i=0; i<16; i++)
					msg[msg_pos++] = TxMsg.TxData[i];

				// Second half at offset 0x10: for 20 bytes the count is 20 - 17 = 3, meaning 4
				// bytes.
				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+TxMsg.TxLength-0x11);
				msg[msg_pos++] = 0x10;
				for(i=0; i<TxMsg.TxLength-16; i++)
					msg[msg_pos++] = TxMsg.TxData[i+16];
			}
			else
			{
				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+0x0f);
				msg[msg_pos++] = 0;
				for(i=0; i<16; i++)
					msg[msg_pos++] = TxMsg.TxData[i];
				TxMsg.TxPos = 16;

				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_DATA+1);
				msg[msg_pos++] = I2C_TX_LENGTH_PAGE_COUNT_AD;
				// Page count as two bytes: 70 bytes give 0 and 2.
				msg[msg_pos++] = (byte)(TxMsg.TxLength/8192);
				msg[msg_pos++] = (byte)(TxMsg.TxLength/32);//number of page transmits
			}

			msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
			msg[msg_pos++] = I2C_REPEATED_START_WRITE;
			// A repeated start is only asked for when the whole message fits in the slot.
			if(TxMsg.TxLength<=32 && TxMsg.HoldBus)
				msg[msg_pos++] = 0x01;// Repeat Start after length
			else
				msg[msg_pos++] = 0x00;

			msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
			msg[msg_pos++] = I2C_CURRENT_TXRX_LENGTH_AD;
			msg[msg_pos++] = TxMsg.RequestLength;//length of query

			I2cTxAddrUsed |= 0x01;
			msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
			msg[msg_pos++] = I2C_TX_ADDRESS_USED_AD;
			msg[msg_pos++] = I2cTxAddrUsed;
			msg[msg_pos++] = 0x31;		//Trigger Transmit

			serialPort1.Write(msg, 0, msg_pos);
		}

		/// <summary>
		/// Refills a device buffer on START_BYTE. An odd address byte in the current message means
		/// a slave is answering and is matched against the slave slots; an even one means the
		/// master message at the head of TxBuffer. Up to 16 bytes go to the half of the slot chosen
		/// by TxPos, so the halves alternate.
		/// </summary>
		private void SendNextData()
		{
			byte i;
			byte[] msg = new byte[64];
			TX_MSG_ELEMENT TxMsg;
			short TxLength = 0;
			byte msg_pos = 0;
			byte address_pos = 0;
			byte tx_addr = 0;
			byte tx_pos = 0;

			tx_addr = MsgBuf[0];

			if((tx_addr&0x01)==1)
			{
				for(address_pos=0; address_pos<4; address_pos++)
				{
					if((tx_addr&0xfe) == SlaveDevice[address_pos].Address && SlaveDevice[address_pos].Data != null)
					{
						// tx_pos is slot + 1: slave index 1 gives 3, which is slot 2.
						tx_pos = (byte)(address_pos + 2);
						break;
					}
				}
				// With no slave that has data at this address there is nothing to refill.
				if(address_pos==4) return;
				TxMsg = new TX_MSG_ELEMENT();
				TxMsg.Address = SlaveDevice[address_pos].Address;
				TxMsg.TxData = SlaveDevice[address_pos].Data;
				TxMsg.TxLength = SlaveDevice[address_pos].Length;
				TxMsg.TxPos = SlaveDevice[address_pos].TxPos;
			}
			else
			{
				TxMsg = TxBuffer.current();
				tx_pos = 1;
			}

			TxLength = (short)(TxMsg.TxLength - TxMsg.TxPos);

			if(TxMsg.TxPos==16 && SlaveTransmitPageCount!=0)
			{
				SlaveTransmit = (byte)(tx_pos-1);
				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_DATA+1);
				msg[msg_pos++] = I2C_TX_LENGTH_PAGE_COUNT_AD;
				msg[msg_pos++] = (byte)(SlaveTransmitPageCount/0x100);//number of page transmits
				msg[msg_pos++] = (byte)(SlaveTransmitPageCount);//number of page transmits
				SlaveTransmitPageCount = 0;
			}

			if(TxLength>16)
			{
				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+0x0f);
				// Offset example: slot 2 with TxPos 48 gives 2 * 32 + (48 & 0x10) = 80, the upper
				// half.
				msg[msg_pos++] = (byte)((tx_pos-1)*32 + (TxMsg.TxPos&0x10));
				for(i=0; i<16; i++)
					msg[msg_pos++] = TxMsg.TxData[TxMsg.TxPos+i];
				TxMsg.TxPos += 16;
			}
			else if(TxLength>0)
			{
				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+(TxLength-1));
				msg[msg_pos++] = (byte)((tx_pos-1)*32 + (TxMsg.TxPos&0x10));
				for(i=0; i<TxLength; i++)
					msg[msg_pos++] = TxMsg.TxData[TxMsg.TxPos+i];
				TxMsg.TxPos += TxLength;
			}

			serialPort1.Write(msg, 0, msg_pos);

			if((tx_addr&0x01)==1)
			{
				// Only a slave slot keeps its position here for the next refill.
				SlaveDevice[address_pos].TxPos = TxMsg.TxPos;
			}
			return;
		}

		#endregion

		/// <summary>
		/// During I2CMessage it tells whether the reported message was a master write.
		/// </summary>
		[Browsable(false)]
		public bool Transmitted
		{
			get{return MasterTx;}
		}

		#region Request
		/// <summary>
		/// Specifies a master Read to <c>Address</c> for <c>Length</c> bytes of data
		/// </summary>
		/// <param name="Address">A 7bit slave address</param>
		/// <param name="Length">The length in bytes to request</param>
		public void Request(byte Address, uint Length)
		{
			TX_MSG_ELEMENT TxMsg = new TX_MSG_ELEMENT();

			// Bit 0 is forced to 1 so TransmitMsg takes the read path; Length goes to RxLength as
			// a short and every write field is cleared.
			TxMsg.Address = (byte)(Address|0x01);
			TxMsg.RxLength = (short)Length;
			TxMsg.RxLengthPosition = 0;
			TxMsg.RxOffset = 0;
			TxMsg.TxData = null;
			TxMsg.TxLength = 0;
			TxMsg.RequestLength = 0;
			TxMsg.HoldBus = false;

			lock(TxBuffer)
			{
				TxBuffer.Add(TxMsg);

				if(!TxBuffer.busy)
				{
					TransmitMsg(TxBuffer.get());
					TxBuffer.busy = true;
				}
			}
		}
		#endregion

		#region StopTransmit
		/// <summary>
		/// This method is used to release the I2C bus when it has been held by the 'Repeated Start' command.
		/// </summary>
		public void ReleaseBusHold()
		{
			byte[] msg;

			msg = new byte[1];
			// A single stop-condition command, sent only when the port is open.
			msg[0] = BINARY_SEND_STOP_CONDITION;

			if(serialPort1.IsOpen)
			{
				serialPort1.Write(msg, 0, 1);
			}
		}
		#endregion

		#region Slaves
		/// <summary>
		/// Acts only on an open port and Number 1 to 4. The address is stored with bit 0 cleared;
		/// Disable frees the slot, Callback loads the slot address with bit 0 set and the length
		/// byte 0xC0 with no data, enables slaves in both bit bytes and marks the slot used. Other
		/// modes only store the address.
		/// </summary>
		public void SlaveConfig(byte Number, byte Address, SlaveMode mode)
		{
			byte msg_pos=0;
			byte[] msg = new byte[64];

			if(serialPort1.IsOpen)
			{
				if(Number>0 && Number<=4)
				{
					SlaveDevice[Number-1].Address = (byte)(Address & 0xfe);
			
					if(mode==SlaveMode.Disable)
					{
						SlaveDisable(Number);
					}
					else if(mode == SlaveMode.Callback)
					{
						//Load Slave address
						msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
						msg[msg_pos++] = (byte)(I2C_TX_ADDRESS_ARRAY_AD+Number);
						msg[msg_pos++] = (byte)(SlaveDevice[Number-1].Address|0x01);

						//Load buffer length
						msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
						msg[msg_pos++] = (byte)(I2C_TX_BUFF_LEN_ARRAY_AD+Number);
						msg[msg_pos++] = 0xC0;

						//set Slave enable and non-volatile acknowledge polling bits
						I2cVolatileBits |= I2C_USING_SLAVE_ADDRESSES;
						I2cNonVolatileBits |= I2C_USING_SLAVE_ADDRESSES;
						msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_DATA+1);
						msg[msg_pos++] = I2C_VOLATILE_BITS_AD;
						msg[msg_pos++] = I2cVolatileBits;
						msg[msg_pos++] = I2cNonVolatileBits;

						//ignore next trigger
						IgnoreTrigger = true;

						//Slave addresses have changed, update I2C Slave Address used bits
						I2cSlAddrUsed |= (byte)(0x01 << Number);
						msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
						msg[msg_pos++] = I2C_SL_ADDRESS_USED_AD;
						msg[msg_pos++] = I2cSlAddrUsed;

						serialPort1.Write(msg, 0, msg_pos);
					}
				}
			}
		}

		//Only 32 bytes fit on one packet
		public void SlaveData(byte Number, byte[] Data, uint Length)
		{
			// Stores the data reference and length for slave Number 1 to 4 and loads the device
			// buffer at once; other numbers are ignored.
			if(Number>0 && Number<=4)
			{
				SlaveDevice[Number-1].Data = Data;
				SlaveDevice[Number-1].Length = (short)Length;
				SlaveBufferInit((byte)(Number-1));
			}
		}

		//Copy data to SlaveBuffer
		private void SlaveBufferInit(byte Number)
		{
			// Number is the 0-based slot index and the device slot is Number + 1, so index 0 uses
			// buffer offset 32. Up to 32 bytes load whole; longer data loads 16 and leaves the
			// rest to SendNextData.
			byte i;
			byte msg_pos=0;
			byte[] msg = new byte[64];

			//short page transmit
			if(SlaveDevice[Number].Length!=0)
			{
				if(SlaveDevice[Number].Length<=16)
				{
					msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+SlaveDevice[Number].Length-1);
					msg[msg_pos++] = (byte)((Number+1)*32);
					for(i=0; i<SlaveDevice[Number].Length; i++)
						msg[msg_pos++] = SlaveDevice[Number].Data[i];
				}
				else if(SlaveDevice[Number].Length<=32)
				{
					msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+0x0f);
				    msg[msg_pos++] = (byte)((Number+1)*32);
					for(i=0; i<16; i++)
						msg[msg_pos++] = SlaveDevice[Number].Data[i];
					msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+SlaveDevice[Number].Length-0x11);
					msg[msg_pos++] = (byte)((Number+1)*32+0x10);
					for(i=0; i<SlaveDevice[Number].Length-16; i++)
						msg[msg_pos++] = SlaveDevice[Number].Data[i+16];
				}
				else
				{
					msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+0x0f);
					msg[msg_pos++] = (byte)((Number+1)*32);
					for(i=0; i<16; i++)
						msg[msg_pos++] = SlaveDevice[Number].Data[i];
					SlaveDevice[Number].TxPos = 16;
				}
			}

			//load address and length
			msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
			msg[msg_pos++] = (byte)(I2C_TX_ADDRESS_ARRAY_AD+Number+1);
			msg[msg_pos++] = (byte)(SlaveDevice[Number].Address|0x01);

			msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
			msg[msg_pos++] = (byte)(I2C_TX_BUFF_LEN_ARRAY_AD+Number+1);

			// Long buffers get 0xC0 plus the low five length bits while a Slave handler answers a
			// device request, 0x80 otherwise.
			if(SlaveDevice[Number].Length>32)
			{
				if(SlaveRequest)	//requested by slave
					msg[msg_pos++] = (byte)((SlaveDevice[Number].Length&0x1F) | 0xC0);
				else				//master executed
					msg[msg_pos++] = (byte)((SlaveDevice[Number].Length&0x1F) | 0x80);
			}
			else
			{
				msg[msg_pos++] = (byte)(SlaveDevice[Number].Length);
			}

			//Number of page transmits
			SlaveTransmitPageCount = (short)(SlaveDevice[Number].Length/32);

			//If the Slave is responding to the master and there are additional 32byte packets write
			//the length now. This will cause the 'Transmit Page Count' interrupt to be generated.
			if(SlaveRequest && SlaveTransmitPageCount>0)
			{
				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_DATA+1);
				msg[msg_pos++] = I2C_TX_LENGTH_PAGE_COUNT_AD;
				msg[msg_pos++] = (byte)(SlaveTransmitPageCount/0x100);//number of page transmits
				msg[msg_pos++] = (byte)(SlaveTransmitPageCount);//number of page transmits
				SlaveTransmitPageCount = 0;
			}

			//set Slave enable and non-volatile acknowledge polling bits
			I2cVolatileBits |= I2C_USING_SLAVE_ADDRESSES;
			I2cNonVolatileBits |= I2C_USING_SLAVE_ADDRESSES;
			msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_DATA+1);
			msg[msg_pos++] = I2C_VOLATILE_BITS_AD;
			msg[msg_pos++] = I2cVolatileBits;
			msg[msg_pos++] = I2cNonVolatileBits;

			//ignore next trigger
			IgnoreTrigger = true;

			//Slave addresses have changed, update I2C Slave Address used bits
			I2cSlAddrUsed |= (byte)(0x01 << (Number+1));
			msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
			msg[msg_pos++] = I2C_SL_ADDRESS_USED_AD;
			msg[msg_pos++] = I2cSlAddrUsed;

			serialPort1.Write(msg, 0, msg_pos);
		}

		/// <summary>
		/// Clears the slot's used bit and marks it free; once no slave is left it clears the slave
		/// bit in the volatile byte, and in the non-volatile byte too unless AckDetect still needs
		/// that shared bit.
		/// </summary>
		private void SlaveDisable(byte Number)
		{
			byte msg_pos=0;
			byte[] msg = new byte[64];

			if(Number>0 && Number<=4)
			{
				//Slave addresses have changed, update I2C Slave Address used bits
				I2cSlAddrUsed &= (byte)~(0x01 << Number);
				msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
				msg[msg_pos++] = I2C_SL_ADDRESS_USED_AD;
				msg[msg_pos++] = I2cSlAddrUsed;
				
				SlaveDevice[Number-1].Address = 0xFF;

				//if this was the last slave, disable Slaves bit and if not using Acknowledge Detect then also disable non-volatile bits
				if(SlaveDevice[0].Address==0xFF && SlaveDevice[1].Address==0xFF && SlaveDevice[2].Address==0xFF && SlaveDevice[3].Address==0xFF)
				{
					// 0x7f clears I2C_USING_SLAVE_ADDRESSES.
					I2cVolatileBits &= 0x7f;
					if(!I2CAckDetect)
						I2cNonVolatileBits &= 0x7f;

					msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_DATA+1);
					msg[msg_pos++] = I2C_VOLATILE_BITS_AD;
					msg[msg_pos++] = I2cVolatileBits;
					msg[msg_pos++] = I2cNonVolatileBits;

					//ignore next trigger
					IgnoreTrigger = true;
				}
				serialPort1.Write(msg, 0, msg_pos);
			}
		}

		/// <summary>
		/// Runs the Slave handler with SlaveRequest true so SlaveData loads the buffer in request
		/// mode; without a handler nothing happens.
		/// </summary>
		private void GetSlaveData(byte Number)
		{
			if(Slave!=null)
			{
				_SlaveRequest = true;
				_SlaveNumber = Number;
				Slave(this, EventArgs.Empty);
				_SlaveRequest = false;
				_SlaveNumber = 0;
			}
		}

		[Browsable(false)]
		public bool SlaveRequest
		{
			get{return _SlaveRequest;}
		}
		
		[Browsable(false)]
		public byte SlaveNumber
		{
			get{return _SlaveNumber;}
		}
		
		[Browsable(false)]
		public int SlaveAddress
		{
			// -1 when SlaveNumber is 0, which is the case outside Slave handlers.
			get{if(_SlaveNumber>0) return SlaveDevice[_SlaveNumber-1].Address; else return -1;}
		}

		#endregion

		/// <summary>
		/// Reports the decoded message: first Slave for the first slot whose address matches with
		/// bit 0 ignored, then I2CMessage, then any slave data request that came in during the
		/// message.
		/// </summary>
		private void I2CMessageEvent()
		{
			byte i;

			//Raise slave event if related to one of four slaves
			for(i=0; i<4; i++)
			{
				if((I2CAddress&0xfe) == SlaveDevice[i].Address)
				{
					if(Slave!=null)
					{
						_SlaveRequest = false;
						_SlaveNumber = (byte)(i+1);
						Slave(this, EventArgs.Empty);
					}
					break;
				}
			}

			//Raise main event
			if(I2CMessage != null) I2CMessage(this, EventArgs.Empty);

			_SlaveNumber = 0;

			if(GetSlaveDataPending>0)
			{
				GetSlaveData(GetSlaveDataPending);
				GetSlaveDataPending = 0;
			}
		}

		public bool Pullups
		{
			get{return I2CPullups;}
			set
			{
				I2CPullups = value;
				// With the port closed the value is sent by the handshake on Open.
				if(serialPort1.IsOpen)
				{
					byte[] msg = new byte[1];
					if(I2CPullups) 
						msg[0] = BINARY_PULL_UP_ON_CMD;
					else
						msg[0] = BINARY_PULL_UP_OFF_CMD;
					serialPort1.Write(msg, 0, 1);
				}
			}
		}

		/// <summary>
		/// Keeps only speeds the device can use: the divisor 8000000 / value is held within 1 to
		/// 255 and truncated, and the speed recomputed from it. 100000 stays 100000; 300000 gives
		/// divisor 26 and 307692; values below 31373, including 0, become 31372; negative values
		/// and those over 8000000 become 8000000.
		/// </summary>
		public int TransmitBusSpeed
		{
			get{return I2CBusSpeed;}
			set
			{
				long i = value;
				if(I2C_TX_BAUD_CLOCK/i > 255) i = 31372;
				else if(I2C_TX_BAUD_CLOCK/i < 1) i = (long)I2C_TX_BAUD_CLOCK;
				byte BaudRate = (byte)(I2C_TX_BAUD_CLOCK / i);
				i = (long)(I2C_TX_BAUD_CLOCK / BaudRate);
				I2CBusSpeed = (int)i;
			}
		}
		
		/// <summary>
		/// Loads up to 32 match bytes into buffer slot 7 (offset 224), writes their length to that
		/// slot's length register and sets the sequence-valid bit, with REQ_START following
		/// Startcondition; only the volatile byte is written, and longer input is cut to 32.
		/// </summary>
		public void TriggerMatchSequence(byte[] Data, byte Length, bool Startcondition)
		{
			byte i;
			byte msg_pos=0;
			byte[] msg = new byte[64];

			//write data to buffer
			if(Length>32) Length = 32;
			if(Length<=16)
			{
				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+(Length-1));
				msg[msg_pos++] = (byte)(I2C_TRIGGER_MATCH_BUFFER*32);
				for(i=0; i<Length; i++)
					msg[msg_pos++] = Data[i];
			}
			else
			{
				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+0x0f);
				msg[msg_pos++] = (byte)(I2C_TRIGGER_MATCH_BUFFER*32);
				for(i=0; i<16; i++)
					msg[msg_pos++] = Data[i];

				msg[msg_pos++] = (byte)(I2C_TOOL_WRITE_TX_DATA+(Length-0x11));
				msg[msg_pos++] = (byte)(I2C_TRIGGER_MATCH_BUFFER*32+0x10);
				for(i=0; i<Length-16; i++)
					msg[msg_pos++] = Data[i+16];
			}

			//Write length
			msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
			msg[msg_pos++] = (byte)(I2C_TX_BUFF_LEN_ARRAY_AD+I2C_TRIGGER_MATCH_BUFFER);
			msg[msg_pos++] = Length;

			//enable trigger match sequence
			I2cVolatileBits |= I2C_TRIGGER_MATCH_SEQ_VALID;
			if(Startcondition)
				I2cVolatileBits |= I2C_TRIGGER_MATCH_REQ_START;
			else
				I2cVolatileBits &= unchecked((byte)~I2C_TRIGGER_MATCH_REQ_START);

			msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
			msg[msg_pos++] = I2C_VOLATILE_BITS_AD;
			msg[msg_pos++] = I2cVolatileBits;

			serialPort1.Write(msg, 0, msg_pos);
		}

		/// <summary>
		/// Turning it on sets the detect bit and the shared 0x80 bit; turning it off clears detect,
		/// and clears 0x80 only if no slave slot is in use. Only the non-volatile byte is written,
		/// and only on an open port.
		/// </summary>
		public bool AckDetect
		{
			get{return I2CAckDetect;}
			set
			{
				I2CAckDetect = value;
				
				if(I2CAckDetect)
					I2cNonVolatileBits |= I2C_ACK_SLOW_INTERRUPT | I2C_ACK_DETECT;
				else
				{
					I2cNonVolatileBits &= unchecked((byte)~I2C_ACK_DETECT);
					if(SlaveDevice[0].Address==0xFF && SlaveDevice[1].Address==0xFF && SlaveDevice[2].Address==0xFF && SlaveDevice[3].Address==0xFF)
						I2cNonVolatileBits &= unchecked((byte)~I2C_USING_SLAVE_ADDRESSES);
				}
				if(serialPort1.IsOpen)
				{
					byte[] msg = new byte[4];
					byte msg_pos = 0;
					msg[msg_pos++] = I2C_TOOL_WRITE_DATA;
					msg[msg_pos++] = I2C_NON_VOLATILE_BITS_AD;
					msg[msg_pos++] = I2cNonVolatileBits;

					//ignore next trigger
					IgnoreTrigger = true;

					serialPort1.Write(msg, 0, msg_pos);
				}
			}
		}
        #endregion

    }
}
