/*
 * Turns RAD switcher commands into zone calls on a SwitcherCM instance, and turns that instance's
 * zone feedback back into extender state. Initialize creates the SwitcherCM once, attaches the
 * connection and per-zone delegates, then starts communications with the address and port stored
 * by the constructor. The TcpTransport handed to the constructor is stopped there. Outgoing calls
 * map an extender's API identifier (INPUT#n, OUTPUT#n, GROUP#n) to a packed ConnectionID. Incoming
 * feedback maps the zone back to an identifier before updating the matching extender. Bass and
 * treble are converted between 0–100 percent and a 0–20 device scale.
 */
using Crestron.SimplSharp;
using System;
using System.Linq;

using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;

using Janus.Utils;

using Debug = Janus.Debug.Debug;

namespace Janus.Crestron.AudioControl.DirectorAndCM
{
    /// <summary>
    /// Every command override needs Initialize to have run first, because they all call into
    /// _instance.
    /// </summary>
    public class AVSwitcherCM_Protocol : AAudioVideoSwitcherProtocol
    {
        /// <summary>
        /// Stays null until Initialize runs. Dispose and the command overrides use it without a
        /// null check.
        /// </summary>
        protected SwitcherCM _instance = null;

        /// <summary>
        /// Handed to SwitcherCM.Init in Initialize rather than used by the RAD transport.
        /// </summary>
        protected string _ipAddress;
        protected int _port;


        /// <summary>
        /// 
        /// Used in conjunction with DevConsole to receive and process public commands from a command line interface (CLI).
        /// 
        /// </summary>
        /// <param name="cmd">the command line; commands starting with "debug" are passed on to the debug console</param>
        public void ConsoleCommand(SimplSharpString cmd)
        {
            // Splits on single spaces, so an empty command gives one empty word and nothing is
            // forwarded.
            string[] argv = cmd.ToString().Split(' ');

            // Matches "debug" anywhere in the first word, ignoring case, and forwards every word
            // including that first one.
            if (argv[0].ToLower().Contains("debug"))
            {
                Janus.Debug.Debug.ConsoleCommand(argv);
            }
        }

        public AVSwitcherCM_Protocol(TcpTransport transport, byte id, string ipAddress, int port) : base(transport, id) {
            this._ipAddress = ipAddress;
            this._port = port;
            // The RAD transport is stopped straight away; the device link is opened later by
            // SwitcherCM from the stored address and port.
            transport.Stop();
        }

        /// <summary>
        /// Common Dispose()
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            // The delegates are cleared before SwitcherCM is disposed, so later callbacks no
            // longer reach this protocol.
            _instance.ConnectedDelegate = null;

            _instance.ZoneMuteDelegate = null;
            _instance.ZoneVolumeDelegate = null;
            _instance.ZoneBassDelegate = null;
            _instance.ZoneTrebleDelegate = null;
            _instance.ZoneInputDelegate = null;
            _instance.ZonePowerDelegate = null;
            _instance.Dispose();
        }

        /// <summary>
        /// Common Initialize(). 
        /// </summary>
        /// <param name="driverData">the driver data passed on to the base protocol</param>
        public override void Initialize(object driverData)
        {
            base.Initialize(driverData);
            // Repeat calls only re-run base.Initialize and keep the existing SwitcherCM, delegates
            // and connection.
            if (_instance == null)
            {
                _instance = new SwitcherCM();
                // The handlers are attached before Init and StartComms so that feedback from the
                // first connection is handled.
                _instance.ConnectedDelegate = _onConnectedDelegate;

                _instance.ZoneMuteDelegate = _onMuteDelegate;
                _instance.ZoneVolumeDelegate = _onVolumeDelegate;
                _instance.ZoneBassDelegate = _onBassDelegate;
                _instance.ZoneTrebleDelegate = _onTrebleDelegate;
                _instance.ZoneInputDelegate = _onAudioSwitchDelegate;
                _instance.ZonePowerDelegate = _onPowerDelegate;

                // The (ushort) cast keeps only the low 16 bits of _port, so a value above 65535
                // wraps.
                _instance.Init(_ipAddress, (ushort)_port, 0, 0, 0);
                _instance.StartComms();
            }
        }

        private void _onConnectedDelegate(ushort value)
        {
            // Only 1 counts as connected; any other value reports a disconnection.
            DBG.d("_onConnectedDelegate: " + (value == 1));
            ConnectionChanged(value == 1);

        }

        private void _onMuteDelegate(ushort zone, ushort state)
        {
            _extenderFeedback($"Mute {state}", zone, (extender) => {
                // A state of 1 mutes; any other value unmutes.
                extender.Muted = (state == 1);
            });
        }
        private void _onVolumeDelegate(ushort zone, ushort level)
        {
            _extenderFeedback($"Volume {level}", zone, (extender) => {
                // The level is copied unscaled, the same units ExtenderSetVolume sends.
                extender.VolumePercent = level;
            });
        }
        private void _onBassDelegate(ushort zone, ushort level)
        {
            _extenderFeedback($"Bass {level}", zone, (extender) => {
                // Converts the device's 0–20 range to the extender's 0–100 percent; the cast to
                // int truncates any fraction.
                extender.BassPercent = (int)Janus.Utils.Maths.Scale(level, 0.0F, 20.0F, 0.0F, 100F);
            });
        }
        private void _onTrebleDelegate(ushort zone, ushort level)
        {
            _extenderFeedback($"Treble {level}", zone, (extender) => 
            {
                // Uses the same 0–20 to 0–100 conversion as bass, written to TreblePrecent.
                extender.TreblePrecent = (int)Janus.Utils.Maths.Scale(level, 0.0F, 20.0F, 0.0F, 100F);
            });
        }
        private void _onAudioSwitchDelegate(ushort zone, ushort input)
        {
            // we don't use route feedback
        }
        /// <summary>
        /// Power feedback is received but not applied to any extender.
        /// </summary>
        private void _onPowerDelegate(ushort zone, ushort state)
        {
        }

        /// <summary>
        /// Passes zone feedback on to the extender that matches the zone.
        /// </summary>
        /// <param name="fn"></param>
        /// <param name="zone"></param>
        /// <param name="feedback"></param>
        private void _extenderFeedback(string fn, ushort zone, Action<AudioVideoExtender> feedback)
        {
            // Decodes the packed zone id into its type and zero-based index. For example, analog
            // index 2 becomes OUTPUT#3, and digital index 0 becomes OUTPUT#(1 + NUM_ANALOG_ZONES).
            var type = ConnectionID.IDType(zone);
            var index = ConnectionID.IndexFromID(zone) + 1; // have to offset... 1, 2, 3 ... not 0, 1, 2...   for API Id

            string apiId = null;
            switch (type)
            {
                case ConnectionID.TYPE_ANALOG:
                    apiId = $"OUTPUT#{index}";
                    break;
                case ConnectionID.TYPE_DIGITAL:
                    apiId = $"OUTPUT#{index + SwitcherCM.NUM_ANALOG_ZONES}";
                    break;
                case ConnectionID.TYPE_GROUP:
                    apiId = $"GROUP#{index}";
                    break;
                default:
                    // apiId stays null here, so no extender is looked up or changed.
                    DBG.e($"{fn}: invalid zone: {zone}");
                    break;
            }

            if (apiId != null)
            {
                // A valid type whose identifier has no registered extender is only logged; the
                // feedback action is not run.
                var extender = GetExtenderByApiIdentifier(apiId);
                if (extender == null)
                {
                    DBG.e($"{fn}: invalid output index: {index}");
                }
                else
                {
                    DBG.d($"{fn} feedback for output {index}");
                    feedback(extender);
                }
            }
        }

        /// <summary>
        /// Returns 0 when the identifier has no extender or its number can't be parsed. Callers
        /// treat 0 as "no id" through their &gt; 0 checks.
        /// </summary>
        private ushort _inputIdFromIdent(string ident)
        {
            if (GetExtenderByApiIdentifier(ident) == null)
            {
                DBG.e($"Unknown id: {ident}");
                return 0;
            }
            try
            {
                // Only the "INPUT#" prefix is stripped, so any other prefix makes Parse throw,
                // which is caught and yields 0.
                var id = Int32.Parse(ident.Replace("INPUT#", ""));
                // Inputs 1–8 are analog with indexes 0–7; 9 and above are digital from index 0.
                // For example, INPUT#3 gives analog index 2 and INPUT#12 gives digital index 3.
                if (id <= 8) {
                    return ConnectionID.ConstructInputID(0, false, ConnectionID.TYPE_ANALOG, (ushort)(id - 1));
                }
                return ConnectionID.ConstructInputID(0, true, ConnectionID.TYPE_DIGITAL, (ushort)(id - 9));
            }
            catch (Exception e)
            {
                DBG.e($"Could not get id from : {ident}");
                DBG.e(e.ToString());
            }
            return 0;
        }
        /// <summary>
        /// Same lookup and 0-on-failure rule as _inputIdFromIdent, but for OUTPUT# and GROUP#
        /// identifiers.
        /// </summary>
        private ushort _outputIdFromIdent(string ident)
        {
            if (GetExtenderByApiIdentifier(ident) == null)
            {
                DBG.e($"Unknown id: {ident}");
                return 0;
            }
            try
            {
                // The group test happens before both prefixes are stripped, since after Replace
                // only the number remains.
                bool isGroup = ident.IndexOf("GROUP#") >= 0;
                var id = Int32.Parse(ident.Replace("OUTPUT#", "").Replace("GROUP#", ""));

                if (isGroup) { return ConnectionID.ConstructOutputID(0, false, ConnectionID.TYPE_GROUP, (ushort)(id - 1)); }
                // For example, GROUP#2 gives group index 1, and OUTPUT#n below FIRST_DIGITAL_ZONE
                // gives analog index n-1. Otherwise the result is a digital index counted from
                // FIRST_DIGITAL_ZONE, so OUTPUT#FIRST_DIGITAL_ZONE is digital index 0.
                if (id < SwitcherCM.FIRST_DIGITAL_ZONE) { return ConnectionID.ConstructOutputID(0, false, ConnectionID.TYPE_ANALOG, (ushort)(id - 1)); }
                return ConnectionID.ConstructOutputID(0, true, ConnectionID.TYPE_DIGITAL, (ushort)(id - SwitcherCM.FIRST_DIGITAL_ZONE));
            }
            catch (Exception e)
            {
                DBG.e($"Could not get id from : {ident}");
                DBG.e(e.ToString());
            }
            return 0;
        }

        public override void RouteVideoInput(string inputId, string outputId)
        {
            if (!String.IsNullOrEmpty(inputId) && !String.IsNullOrEmpty(outputId))
            {
                // Video routes are only logged; nothing is sent to the device.
                DBG.i("RouteVideoInput, inputId ====> " + inputId + " , outputId ====> " + outputId);
            }
        }

        public override void RouteAudioInput(string inputId, string outputId)
        {
            if ( !string.IsNullOrEmpty(inputId) && !string.IsNullOrEmpty(outputId))
            {
                DBG.i("RouteAudioInput, inputId ====> " + inputId + " , outputId ====> " + outputId);

                // The input id passes through AdjustSourceForStereo before use, and the output id
                // is used as decoded.
                var input = _instance.AdjustSourceForStereo(_inputIdFromIdent(inputId));
                var output = _outputIdFromIdent(outputId);
                // Both lookups must succeed, since either returning 0 skips the command.
                // ZoneSetAudioInput takes the zone first and the input second.
                if (input > 0 && output > 0) { _instance.ZoneSetAudioInput(output, input); }
            }
        }

        public override void ExtenderSetVolume(AudioVideoExtender extender, uint volume)
        {
            DBG.i($"Extender {extender.ApiIdentifier} to Volume {volume.ToString()}");

            if (!String.IsNullOrEmpty(extender.ApiIdentifier))
            {
                var zone = _outputIdFromIdent(extender.ApiIdentifier);
                // Volume is sent unscaled; the cast to ushort wraps any value above 65535.
                if (zone > 0) { _instance.ZoneSetVolume(zone, (ushort)volume); }
            }
        }

        public override void ExtenderMute(AudioVideoExtender extender)
        {
            // Base handling runs first, and then the command goes to the device.
            base.ExtenderMute(extender);

            DBG.i($"Extender {extender.ApiIdentifier} to Mute");
            if (!String.IsNullOrEmpty(extender.ApiIdentifier))
            {
                var zone = _outputIdFromIdent(extender.ApiIdentifier);
                // The device flips its own mute state; the extender's Muted flag changes only when
                // mute feedback arrives through _onMuteDelegate.
                if (zone > 0) { _instance.ZoneMuteToggle(zone); }
            }
        }

        public override void ExtenderMuteOn(AudioVideoExtender extender)
        {
            base.ExtenderMuteOn(extender);

            DBG.i($"Extender {extender.ApiIdentifier} to MuteOn");
            if (!String.IsNullOrEmpty(extender.ApiIdentifier))
            {
                var zone = _outputIdFromIdent(extender.ApiIdentifier);
                // 1 and 0 match the values _onMuteDelegate reads back for mute on and off.
                if (zone > 0) { _instance.ZoneSetMute(zone, 1); }
            }
        }

        public override void ExtenderMuteOff(AudioVideoExtender extender)
        {
            base.ExtenderMuteOff(extender);

            DBG.i($"Extender {extender.ApiIdentifier} to MuteOff");
            if (!String.IsNullOrEmpty(extender.ApiIdentifier))
            {
                ushort zone = _outputIdFromIdent(extender.ApiIdentifier);
                if (zone > 0) { _instance.ZoneSetMute(zone, 0); }
            }
        }

        public override void ExtenderPowerOn(AudioVideoExtender extender)
        {
            base.ExtenderPowerOn(extender);

            DBG.i($"Extender {extender.ApiIdentifier} to PowerOn");
            if (!String.IsNullOrEmpty(extender.ApiIdentifier))
            {
                ushort zone = _outputIdFromIdent(extender.ApiIdentifier);
                // 1 and 0 select power on and off, in the same style as the mute commands.
                if (zone > 0) { _instance.ZoneSetPower(zone, 1); }
            }
        }

        public override void ExtenderPowerOff(AudioVideoExtender extender)
        {
            base.ExtenderPowerOff(extender);

            DBG.i($"Extender {extender.ApiIdentifier} to PowerOff");
            if (!String.IsNullOrEmpty(extender.ApiIdentifier))
            {
                ushort zone = _outputIdFromIdent(extender.ApiIdentifier);
                if (zone > 0) { _instance.ZoneSetPower(zone, 0); }
            }
        }

        public override void ExtenderSetBass(AudioVideoExtender extender, int percentLevel)
        {
            DBG.i($"Extender {extender.ApiIdentifier} to Bass {percentLevel.ToString()}");

            if (!String.IsNullOrEmpty(extender.ApiIdentifier))
            {
                ushort zone = _outputIdFromIdent(extender.ApiIdentifier);
                // Converts percent to the 0–20 device range. Adding 0.5 before the uint cast
                // rounds to the nearest step for non-negative results, so 10.4 becomes 10 and 10.5
                // becomes 11.
                uint level = (uint)(Janus.Utils.Maths.Scale(percentLevel, 0.0F, 100.0F, 0.0F, 20.0F) + 0.5);
                if (zone > 0) { _instance.ZoneSetBass(zone, (ushort)level); }
            }
        }

        public override void ExtenderResetBassToDefaultValue(AudioVideoExtender extender)
        {
            DBG.i($"Extender {extender.ApiIdentifier} to BassToDefault");

            if (!String.IsNullOrEmpty(extender.ApiIdentifier))
            {
                ushort zone = _outputIdFromIdent(extender.ApiIdentifier);
                // The reset sends 10, the middle of the 0–20 device range, which reads back as 50
                // percent through _onBassDelegate.
                if (zone > 0) { _instance.ZoneSetBass(zone, 10); }
            }
        }

        public override void ExtenderSetTreble(AudioVideoExtender extender, int percentLevel)
        {
            DBG.i($"Extender {extender.ApiIdentifier} to Treble {percentLevel.ToString()}");

            if (!String.IsNullOrEmpty(extender.ApiIdentifier))
            {
                ushort zone = _outputIdFromIdent(extender.ApiIdentifier);
                // Same percent-to-device rounding as ExtenderSetBass.
                uint level = (uint)(Janus.Utils.Maths.Scale(percentLevel, 0.0F, 100.0F, 0.0F, 20.0F) + 0.5);
                if (zone > 0) { _instance.ZoneSetTreble(zone, (ushort)level); }
            }
        }

        public override void ExtenderResetTrebleToDefaultValue(AudioVideoExtender extender)
        {
            DBG.i($"Extender {extender.ApiIdentifier} to TrebleToDefault");

            if (!String.IsNullOrEmpty(extender.ApiIdentifier))
            {
                ushort zone = _outputIdFromIdent(extender.ApiIdentifier);
                // Resets treble to the same mid-range value, 10, as the bass reset.
                if (zone > 0) { _instance.ZoneSetTreble(zone, 10); }
            }
        }

        /// <summary>
        /// Handling of user attributes.  This method will be called after
        /// the Initialize() method.  This can be used to get the value of
        /// driver properties from the GUI.
        /// </summary>
        /// <param name="attributeId"></param>
        /// <param name="attributeValue"></param>
        public override void SetUserAttribute(string attributeId, string attributeValue)
        {

            // This entry is written regardless of EnableLogging, unlike the empty-value message
            // below.
            Log("attributeId"+attributeId);
            if (string.IsNullOrEmpty(attributeValue))
            {
                if (EnableLogging)
                {
                    Log("User attribute value was null or empty");
                }
            }else{

                // Only "Support" is acted on. Its value is run as a console command line, so a
                // value beginning with "debug" reaches the debug console; other ids are ignored.
                switch (attributeId)
                {
                    case "Support":
                        ConsoleCommand(attributeValue);
                        break;
                    default:
                        break;

                }
            }
        }

        /// <summary>
        /// Handling of user attributes.  This method will be called after
        /// the Initialize() method.  This can be used to get the value of
        /// driver properties from the GUI.
        /// </summary>
        /// <param name="attributeId"></param>
        /// <param name="attributeValue"></param>
        public override void SetUserAttribute(string attributeId, bool attributeValue)
        {
        }
        /// <summary>
        /// Common static RAD debug segment
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = Janus.Debug.Debug.DBG;
    }
}
