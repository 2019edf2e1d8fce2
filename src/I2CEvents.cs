/*
 * Declares a COM dispatch interface of four event callbacks, each taking a sender and event
 * arguments, which COM clients match by their fixed dispatch IDs rather than by name.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace I2CClass
{
	[Guid("EAA4976A-ED1E-AD1E-BC0B-E474F4C3C832")]
	[ComVisible(true)]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	public interface I2CEvents
	{

		[DispIdAttribute(268435457)]
		void I2CMessage(object sender, System.EventArgs e);

		[DispIdAttribute(268435458)]
		void Status(object sender, System.EventArgs e);

		[DispIdAttribute(268435459)]
		void Trigger(object sender, System.EventArgs e);

		[DispIdAttribute(268435460)]
		void Slave(object sender, System.EventArgs e);
	}
}
