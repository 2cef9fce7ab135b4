/*
 * Drives an audio switcher through a SwitcherDirector object instead of the framework's TCP
 * transport. AVSwitcherDirector.Initialize builds the protocol from the model, address and port.
 * On its first Initialize the protocol registers feedback callbacks and maps extender names and
 * API identifiers to numeric connection IDs, then starts communication. Framework commands look up
 * an output's ID in _exOutputMap and call zone methods on the instance. Device feedback looks up
 * the extender in _outputMap and updates its properties, scaling bass and treble between 0–20 and
 * percent.
 */
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher;
using Crestron.RAD.DeviceTypes.AudioVideoSwitcher.Extender;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using Janus.Utils;

namespace Janus.Crestron.AudioControl.DirectorAndCM
{
    /// <summary>
    /// Switcher driver that hands all device traffic to AVSwitcherDirector_Protocol; subclasses
    /// only choose the model.
    /// </summary>
    public class AVSwitcherDirector : AAudioVideoSwitcher, ISerial, ITcp, IDisposable
    {
        /// <summary>
        /// Set by subclass constructors and passed to the protocol, so it must hold the right model
        /// before Initialize runs.
        /// </summary>
        protected SwitcherDirector.DirectorModels _model;

        #region ITcp Members
        /// <summary>
        /// Explicit ITcp implementation that exposes the base Port, which Initialize assigns.
        /// </summary>
        int ITcp.Port
        {
            get { return base.Port; }
        }

        /// <summary>
        /// Each call replaces Protocol with a new instance, so the protocol's one-time setup runs
        /// again on the new object.
        /// </summary>
        public void Initialize(IPAddress ipAddress, int port)
        {
            Port = port;
            Protocol = new AVSwitcherDirector_Protocol(_model, new TcpTransport(), Id, ipAddress.ToString(), (ushort)port);
            Protocol.Initialize(DriverData);
        }
        #endregion

        /// <summary>
        /// Protected so that only a model-specific subclass, which sets _model, can create the
        /// driver.
        /// </summary>
        protected AVSwitcherDirector()
        {

        }
    }

    /// <summary>
    /// Keeps four lookup tables between extenders and connection IDs and routes commands and
    /// feedback through them.
    /// </summary>
    public class AVSwitcherDirector_Protocol : AAudioVideoSwitcherProtocol
    {
        protected static readonly Debug.Debug DBG = Debug.Debug.DBG;

        /// <summary>
        /// Digital inputs are numbered from 9 in input names, so "Digital Input 9" becomes digital
        /// index 0.
        /// </summary>
        private const ushort FIRST_DIGITAL_INPUT = 9;

        /// <summary>
        /// Null until the first Initialize; its null check keeps setup from running twice on the
        /// same protocol.
        /// </summary>
        private SwitcherDirector _instance;
        protected SwitcherDirector.DirectorModels _model;
        protected string _ipAddress;
        protected ushort _port;

        /// <summary>
        /// Connection ID to input extender; only inputs whose ID came out non-zero are added.
        /// </summary>
        protected Dictionary<ushort, AudioVideoExtender> _inputMap = new Dictionary<ushort, AudioVideoExtender>();
        /// <summary>
        /// Connection ID to output extender; feedback callbacks use it to find the zone's extender.
        /// </summary>
        protected Dictionary<ushort, AudioVideoExtender> _outputMap = new Dictionary<ushort, AudioVideoExtender>();
        /// <summary>
        /// Input API identifier to connection ID; RouteAudioInput resolves the source here.
        /// </summary>
        protected Dictionary<string, ushort> _exInputMap = new Dictionary<string, ushort>();
        /// <summary>
        /// Output API identifier to connection ID; every command goes through this table in
        /// _extenderAction.
        /// </summary>
        protected Dictionary<string, ushort> _exOutputMap = new Dictionary<string, ushort>();

        private static readonly Regex GROUP_PATTERN = new Regex(@"(group)\s*(\d)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches the 1-based output number in identifiers such as "OUTPUT#5".
        /// </summary>
        private static readonly Regex OUTPUT_ID_PATTERN = new Regex(@"OUTPUT#(\d+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly Regex GROUP_ID_PATTERN = new Regex(@"GROUP#(\d+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Group 1 is an optional word with its trailing space, group 2 the number; "Digital Input
        /// 10" gives "Digital " and "10".
        /// </summary>
        private static readonly Regex INPUT_NAME_PATTERN = new Regex(@"(\w+ )?Input ([0-9A-Z]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public AVSwitcherDirector_Protocol(SwitcherDirector.DirectorModels model, TcpTransport transport, byte id, string ipAddress, ushort port) : base(transport, id)
        {
            _model = model;
            _ipAddress = ipAddress;
            _port = port;
            // The framework transport is stopped because SwitcherDirector opens its own connection
            // to the address and port.
            transport.Stop();
        }

        public override void Initialize(object driverData)
        {
            base.Initialize(driverData);
            Transport.Stop();
            if (_instance == null)
            {
                _instance = new SwitcherDirector();
                _instance.Init(_ipAddress, _port, 1, (ushort)_model, 0);
                _instance.ConnectedDelegate = new DeviceFeedbackDelegate(_onConnectedFeedback);
                _instance.ZoneBassDelegate = new OutputFeedbackDelegate(_onBassFeedback);
                _instance.ZoneTrebleDelegate = new OutputFeedbackDelegate(_onTrebleFeedback);
                _instance.ZoneVolumeDelegate = new OutputFeedbackDelegate(_onVolumeFeedback);
                _instance.ZoneMuteDelegate = new OutputFeedbackDelegate(_onMuteFeedback);

                // Read after Init; these counts decide whether an output number is analog or
                // digital below.
                int nAnalogOuts = _instance.ConnectionCounts.AnalogOutputs;
                int nDigitalOuts = _instance.ConnectionCounts.DigitalOutputs;

                // Index 0 of the local type, assigned to the "Local" input so it routes to that
                // connection.
                ushort allInputsId = ConnectionID.ConstructInputID(0, true, ConnectionID.TYPE_LOCAL, 0);

                foreach (AudioVideoExtender inputExtender in GetRoutableInputs())
                {
                    Match match = INPUT_NAME_PATTERN.Match(inputExtender.Name);
                    if (!match.Success)
                    {
                        DBG.e("Unexpected input name pattern: " + inputExtender.Name);
                    }
                    else
                    {
                        string inputType = match.Groups[1].Value;
                        ushort inputNum = ushort.Parse(match.Groups[2].Value);
                        ushort inputId = 0;
                        // No prefix means an analog input with a 1-based number: "Input 3" becomes
                        // analog index 2.
                        if (inputType == "")
                        {
                            inputId = ConnectionID.ConstructInputID(0, true, ConnectionID.TYPE_ANALOG, (ushort)(inputNum - 1));
                        }
                        else if (inputType == "Digital ")
                        {
                            inputId = ConnectionID.ConstructInputID(0, true, ConnectionID.TYPE_DIGITAL, (ushort)(inputNum - FIRST_DIGITAL_INPUT));
                        }
                        else if (inputType == "Local ")
                        {
                            // The Local input goes only into _exInputMap; inputId stays 0, so the
                            // block below skips it and it never enters _inputMap.
                            _exInputMap[inputExtender.ApiIdentifier] = allInputsId;
                        }
                        else if (inputType == "Bus ")
                        {
                            // Bus inputs keep their number as the index, with no 1-based
                            // adjustment.
                            inputId = ConnectionID.ConstructInputID(0, true, ConnectionID.TYPE_LOCAL, inputNum);
                        }
                        else
                        {
                            DBG.e("Unexpected input name: " + inputExtender.Name + " (type: '" + inputType + "')");
                        }
                        // Zero marks an input that no branch mapped, which keeps unmapped names
                        // out of both tables.
                        if (inputId != 0)
                        {
                            _inputMap[inputId] = inputExtender;
                            _exInputMap[inputExtender.ApiIdentifier] = inputId;
                        }
                    }
                }

                foreach (AudioVideoExtender outputExtender in GetRoutableOutputs())
                {
                    Match oIdMatch = OUTPUT_ID_PATTERN.Match(outputExtender.ApiIdentifier);
                    if (!oIdMatch.Success)
                    {
                        // Identifiers that are not outputs are tried as groups.
                        oIdMatch = GROUP_ID_PATTERN.Match(outputExtender.ApiIdentifier);
                        if (!oIdMatch.Success)
                        {
                            DBG.e("Unexpected output id: " + outputExtender.ApiIdentifier);
                        }
                        else
                        {
                            // Group numbers are 1-based, so "GROUP#2" becomes group index 1.
                            ushort group = (ushort)(ushort.Parse(oIdMatch.Groups[1].Value) - 1);
                            ushort outputId = ConnectionID.ConstructOutputID(0, true, ConnectionID.TYPE_GROUP, group);
                            _outputMap[outputId] = outputExtender;
                            _exOutputMap[outputExtender.ApiIdentifier] = outputId;
                        }
                    }
                    else
                    {
                        // Analog outputs come first, then digital: with 4 analog and 4 digital
                        // outputs, OUTPUT#5 gives 4, which maps to digital index 0, and OUTPUT#9
                        // gives 8, which maps to nothing.
                        ushort outputNum = (ushort)(ushort.Parse(oIdMatch.Groups[1].Value) - 1);
                        ushort outputId = 0;
                        if (outputNum < nAnalogOuts)
                        {
                            outputId = ConnectionID.ConstructOutputID(0, true, ConnectionID.TYPE_ANALOG, outputNum);
                        }
                        else if (outputNum < (nAnalogOuts + nDigitalOuts))
                        {
                            outputId = ConnectionID.ConstructOutputID(0, true, ConnectionID.TYPE_DIGITAL, (ushort)(outputNum - nAnalogOuts));
                        }
                        if (outputId != 0)
                        {
                            _outputMap[outputId] = outputExtender;
                            _exOutputMap[outputExtender.ApiIdentifier] = outputId;
                        }
                    }
                }

                // Started only after both maps are filled, so commands and feedback can find their
                // zones.
                _instance.StartComms();
            }
        }

        private void _onConnectedFeedback(ushort value)
        {
            DBG.d("_onConnectedFeedback: " + (value == 1));
            // Only 1 counts as connected; any other value reports a disconnect.
            ConnectionChanged(value == 1);
        }

        private void _onVolumeFeedback(ushort output, ushort level)
        {
            // The device level is stored as the volume unchanged.
            _extenderFeedback("Volume " + level, output, extender => extender.VolumePercent = level);
        }

        private void _onMuteFeedback(ushort output, ushort state)
        {
            _extenderFeedback("Mute " + state, output, extender => extender.Muted = (state == 1));
        }

        private void _onBassFeedback(ushort output, ushort level)
        {
            // The 0–20 device range is scaled to percent, and the int cast drops any fraction.
            _extenderFeedback("Bass " + level, output, extender => extender.BassPercent = (int)Maths.Scale(level, 0.0f, 20.0f, 0.0f, 100.0f));
        }

        private void _onTrebleFeedback(ushort output, ushort level)
        {
            _extenderFeedback("Treble " + level, output, extender => extender.TreblePrecent = (int)Maths.Scale(level, 0.0f, 20.0f, 0.0f, 100.0f));
        }

        /// <summary>
        /// zone is a connection ID from the device; IDs missing from _outputMap are logged and
        /// dropped.
        /// </summary>
        private void _extenderFeedback(string fn, ushort zone, Action<AudioVideoExtender> feedback)
        {
            AudioVideoExtender ext;
            if (!_outputMap.TryGetValue(zone, out ext))
            {
                DBG.e(fn + " feedback: invalid zone: " + zone);
            }
            else
            {
                DBG.d(fn + " feedback for zone: " + ext.Name);
                feedback(ext);
            }
        }

        public override void Dispose()
        {
            DBG.d("Dispose Called");
            // The catch also covers the case where Initialize never ran and _instance is still
            // null.
            try
            {
                _instance.Dispose();
            }
            catch
            {
                DBG.d("Dispose() - nothing to dispose of");
            }
        }

        #region IAudioVideoSwitcherProtocol Members

        /// <summary>
        /// An empty input ID powers the zone or group off. Any other ID powers it on and then
        /// selects the input.
        /// </summary>
        public override void RouteAudioInput(string inputId, string outputId)
        {
            _extenderAction("RouteAudioInput in: " + inputId + " out: " + outputId, outputId, zoneOrGroup =>
            {
                if (String.IsNullOrEmpty(inputId))
                {
                    _instance.ZoneSetPower(zoneOrGroup, 0);
                }
                else
                {
                    ushort inputConn;
                    if (!_exInputMap.TryGetValue(inputId, out inputConn))
                    {
                        // An unknown input leaves the zone's power and source unchanged.
                        DBG.e("Unknown input id: " + inputId);
                    }
                    else
                    {
                        _instance.ZoneSetPower(zoneOrGroup, 1);
                        _instance.ZoneSetAudioInput(zoneOrGroup, inputConn);
                    }
                }
            });

        }
        #endregion

        #region IAudioVideoSwitcherCommands Members

        public override void ExtenderPowerOn(AudioVideoExtender extender)
        {
            // The base class is called first, then the command is sent to the device.
            base.ExtenderPowerOn(extender);
            _extenderAction("Power On", extender.ApiIdentifier, zoneOrGroup => _instance.ZoneSetPower(zoneOrGroup, 1));
        }

        public override void ExtenderPowerOff(AudioVideoExtender extender)
        {
            base.ExtenderPowerOff(extender);
            _extenderAction("Power Off", extender.ApiIdentifier, zoneOrGroup => _instance.ZoneSetPower(zoneOrGroup, 0));
        }

        public override void ExtenderSetBass(AudioVideoExtender extender, int percentLevel)
        {
            base.ExtenderSetBass(extender, percentLevel);
            // Percent is scaled to the 0–20 device range, and adding 0.5 before the cast rounds to
            // the nearest step instead of truncating.
            _extenderAction("Set Bass " + percentLevel, extender.ApiIdentifier, zoneOrGroup => _instance.ZoneSetBass(zoneOrGroup, (ushort)(Maths.Scale(percentLevel, 0.0f, 100.0f, 0.0f, 20.0f) + 0.5)));
        }

        public override void ExtenderSetTreble(AudioVideoExtender extender, int percentLevel)
        {
            base.ExtenderSetTreble(extender, percentLevel);
            _extenderAction("Set Treble " + percentLevel, extender.ApiIdentifier, zoneOrGroup => _instance.ZoneSetTreble(zoneOrGroup, (ushort)(Maths.Scale(percentLevel, 0.0f, 100.0f, 0.0f, 20.0f) + 0.5)));
        }

        public override void ExtenderSetVolume(AudioVideoExtender extender, uint volume)
        {
            // Volume is passed through without scaling. Unlike power, bass and treble, the volume
            // and mute commands do not call the base class.
            _extenderAction("Volume " + volume, extender.ApiIdentifier, zoneOrGroup => _instance.ZoneSetVolume(zoneOrGroup, (ushort)volume));
        }

        public override void ExtenderMuteOff(AudioVideoExtender extender)
        {
            _extenderAction("Mute Off", extender.ApiIdentifier, zoneOrGroup => _instance.ZoneSetMute(zoneOrGroup, 0));
        }

        public override void ExtenderMuteOn(AudioVideoExtender extender)
        {
            _extenderAction("Mute On", extender.ApiIdentifier, zoneOrGroup => _instance.ZoneSetMute(zoneOrGroup, 1));
        }

        public override void ExtenderMute(AudioVideoExtender extender)
        {
            _extenderAction("Mute Toggle", extender.ApiIdentifier, zoneOrGroup => _instance.ZoneMuteToggle(zoneOrGroup));
        }

        /// <summary>
        /// Resolves the extender's API identifier to its zone or group ID and runs the action.
        /// Unknown identifiers are only logged.
        /// </summary>
        private void _extenderAction(string fn, string extenderId, Action<ushort> action)
        {
            ushort zoneOrGroup;
            if (!_exOutputMap.TryGetValue(extenderId, out zoneOrGroup))
            {
                DBG.e(fn + ": Unknown output: " + extenderId);
            }
            else
            {
                DBG.d(fn + " for output " + extenderId);
                action(zoneOrGroup);
            }
        }

        #endregion

        #region IAudioVideoSwitcherSetupAttributes Members

        public override void SetUserAttribute(string attributeId, string attributeValue)
        {
            DBG.d(string.Format("attributeId : {0}", attributeId));
            // Empty values are logged and ignored for every attribute.
            if (string.IsNullOrEmpty(attributeValue))
            {
                DBG.d(string.Format("User attribute value was null or empty : {0}", attributeId));
            }
            else
            {
                // Only the "Support" attribute is handled; its text is sent to the device as a
                // console command.
                if (attributeId == "Support")
                {
                    _instance.ConsoleCommand(attributeValue);
                }
            }
        }

        /// <summary>
        /// Boolean attributes are ignored.
        /// </summary>
        public override void SetUserAttribute(string attributeId, bool attributeValue)
        {

        }

        #endregion
    }
}
