/*
 * Declares the dual COM interface of the bus adapter class, so clients can call it through either
 * vtable binding or IDispatch. It covers port selection, opening and closing, reading into
 * caller-supplied arrays, master transmit and request with optional bus hold, slave configuration
 * and data, and trigger match sequences. Read-only properties expose device identity, line status
 * and timing values, while a few settings such as PortName, Pullups, TriggerType and
 * TransmitBusSpeed are writable.
 */
using System;
using Microsoft.Win32;
using System.Windows.Forms;
using System.IO.Ports;
using System.Runtime.InteropServices;

namespace I2CClass
{
	[Guid("EAA4976A-ED1E-AD1E-BC0B-E474F4C3C830")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface II2CClass
	{

        void Open();

        void Close();

        /// <summary>
        /// The [Out] attribute makes COM marshalling copy the array contents back to the caller
        /// after the call.
        /// </summary>
        int Read([Out] byte[] msg);
        /// <summary>
        /// This overload fills a second bool array, acks, in the same out-only way.
        /// </summary>
        int Read([Out] byte[] msg, [Out] bool[] acks);
        
        /// <summary>
        /// constains comport information
        /// </summary>
        /// <returns>Array of strings</returns>
        string[] GetPortNames();

        /// <summary>
        /// Length is a 32-bit count, while RequestLength and BusHold each fit in a single byte.
        /// </summary>
        void Transmit(byte Address, byte[] Data, UInt32 Length, byte RequestLength, byte BusHold);
        void Request(byte Address, UInt32 Length);
        void ReleaseBusHold();
        void SlaveConfig(byte Number, byte Address, SlaveMode mode);
        void SlaveData(byte Number, byte[] Data, UInt32 Length);
        void TriggerMatchSequence(byte[] Data, byte Length, bool Startcondition);

        string PortName { get; set; }
        bool Pullups { get; set; }
        LineStutus LineStatus { get;  }
        Int32 Address { get; }
        DeviceType DeviceType { get; }
        float DeviceVersion { get; }
        Int32 Len { get; }
        bool IsOpen { get; }
        bool RepeatedStart { get; }
        DateTime TimeStamp { get; }
        long msTimeStamp { get; }
        bool StopCondition { get; }
        TriggerType TriggerType { get; set; }
        DateTime EndTimeStamp { get; }
        long msEndTimeStamp { get; }
        bool TriggerDirection { get; }
        bool Transmitted { get; }
        bool SlaveRequest { get; }
        byte SlaveNumber { get; }
        Int32 SlaveAddress { get; }
        Int32 TransmitBusSpeed { get; set; }
        bool AckDetect { get; set; }
		
	}
}
