namespace Janus.Discovery {
	/// <summary>
	/// A uPnP device.
	/// </summary>
    public class UpnpDevice {

		/// <summary>The deviceType.</summary>
        public string DeviceType {
            get;
			set;
        }

		/// <summary>The friendlyName.</summary>
        public string FriendlyName {
            get;
			set;
        }

		/// <summary>The manufacturer.</summary>
        public string Manufacturer {
            get;
			set;
        }

		/// <summary>The manufacturerURL.</summary>
        public string ManufacturerUrl {
            get;
			set;
        }

		/// <summary>The modelDescription.</summary>
        public string ModelDescription {
            get;
			set;
        }

		/// <summary>The modelName.</summary>
        public string ModelName {
            get;
			set;
        }

		/// <summary>The modelNumber.</summary>
        public string ModelNumber {
            get;
			set;
        }

		/// <summary>The serialNumber.</summary>
        public string SerialNumber {
            get;
			set;
        }

		/// <summary>The Udn (Unique Device Name).</summary>
        public string Udn {
            get;
			set;
        }

		/// <summary>The IP address of the device.</summary>
        public string Ip {
            get;
			set;
        }

		/// <summary>
		/// Standard toString() override.
		/// </summary>
		/// <returns>A string representation of this object.</returns>
		public override string ToString() {
			return string.Format("{0} {1} ({2})", Manufacturer, ModelName, FriendlyName);
		}
    }
}
