/*
 * Connects the RAD switcher base class to the CM protocol. Initialize records the port, builds an
 * AVSwitcherCM_Protocol over a new TcpTransport, and then initializes it with the driver data.
 */
using System;
using System.Net;
using Crestron.SimplSharp;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;

using Debug = Janus.Debug.Debug;


namespace Janus.Crestron.AudioControl.DirectorAndCM
{
    ///
    /// Switcher class.  This class also implements ITcp for basic TCP
    /// socket handling.
    ///
    public class Switcher : AAudioVideoSwitcher, ITcp, ISerial, IDisposable
    {
        public Switcher() : base() { }

        /// <summary>
        /// Explicit ITcp member that returns the Port value set in Initialize.
        /// </summary>
        int ITcp.Port { get { return base.Port; } }

        public void Initialize(IPAddress ipAddress, int port)
        {
            Port = port;
            // The protocol must be assigned before Protocol.Initialize is called on the next line.
            Protocol = new AVSwitcherCM_Protocol(new TcpTransport(), Id, ipAddress.ToString(), port);
            Protocol.Initialize(DriverData);
        }

    }
}
