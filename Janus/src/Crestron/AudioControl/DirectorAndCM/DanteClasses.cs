/*
 * Holds plain Dante device data: channel and group counts per device, and a device identity whose
 * equality compares model, id, address and port.
 */
using Crestron.SimplSharp;
using Janus.Debug;

namespace Janus.Crestron.AudioControl.DirectorAndCM
{
	public class DeviceConnections
	{
		public int AnalogInputs;
		public int DigitalInputs;
        public int NonACDanteInputs;
		public int AnalogOutputs;
		public int DigitalOutputs;
		public int Groups;
	}

	public class DanteDevice
	{
		public const byte MAX_DANTE_ID = 4;
		public DanteModel model;
		public byte id;
		public string ipAddress;
		public ushort port;
		public bool connected;

		/// <summary>
		/// connected is left out, so a device compares equal to itself whether it is online or
		/// offline.
		/// </summary>
		public override bool Equals( object obj) {
			var result = false;

			var otherDevice = obj as DanteDevice;
			if( otherDevice != null ) {
				result = otherDevice.model == model 
					&& otherDevice.id == id 
					&& otherDevice.ipAddress == ipAddress 
					&& otherDevice.port == port;
			}

			return result;
		}

		public override int GetHashCode() {
			// XORs the same fields that Equals compares, so equal devices get equal hashes; a null
			// ipAddress contributes 0.
			return id ^ port ^ model.GetHashCode() ^ (ipAddress == null ? 0 : ipAddress.GetHashCode());
		}
	}
}
