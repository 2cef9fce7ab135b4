/*
 * Presents the CM4_750 IP device as a Switcher driver, inheriting all TCP setup and protocol
 * wiring, and adds only a parameterless constructor and one that records an id, name and
 * information string.
 */
using Crestron.SimplSharp;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;

using Janus.Crestron.AudioControl.DirectorAndCM;

using Debug = Janus.Debug.Debug;

namespace Janus.Crestron.AudioControl.CM4_750.IP
{
    public class AVSwitcher_AudioControl_CM4_750_IP : Switcher
    {
        private readonly string _deviceId;
        private readonly string _name;
        private readonly string _information;

        /// <summary>
        /// Default constructor is required for the RAD
        /// </summary>
        public AVSwitcher_AudioControl_CM4_750_IP(): base() { }

        /// <summary>
        /// Keeps the three strings exactly as passed, including null, without checking them.
        /// </summary>
        public AVSwitcher_AudioControl_CM4_750_IP(string id, string name, string information) : base()
        {
            _deviceId = id;
            _name = name;
            _information = information;
        }
    }
}
