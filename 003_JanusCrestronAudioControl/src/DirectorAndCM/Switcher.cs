using System;
using Crestron.SimplSharp;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;

using Janus.AudioControl.DirectorAndCM;
using Janus.Utils.Enums;
using Janus.Utils.Fusion;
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

        int ITcp.Port { get { return base.Port; } }

    }
}
