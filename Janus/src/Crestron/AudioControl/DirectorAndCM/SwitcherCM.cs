// *****************************************************************************
//
// SwitcherCM.cs
//
// *****************************************************************************
//
// Description :
//
//    Handles CM Communication
//
// *****************************************************************************
#undef MONITOR_COMMS
using System;
using Crestron.SimplSharp;				// For Basic SIMPL# Classes

using Janus.Debug;
using Janus.Comms;
using System.Text.RegularExpressions;

namespace Janus.Crestron.AudioControl.DirectorAndCM
{
    public class SwitcherCM : IDanteSwitcher, IDisposable
    {
        /// <summary>
        /// Logger shared by every instance of this class and named after its full type name; all
        /// diagnostics below go through it.
        /// </summary>
        private static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(SwitcherCM).FullName);

        #region Constants
        /// <summary>
        /// Range for volume levels, used by _setVolume to reject values outside 0 to 100. OFFSET is
        /// 0, so a level is sent to the device as it is.
        /// </summary>
        internal enum Volume
        {
            MIN = 0,
            MAX = 100,
            OFFSET = 0
        }

        /// <summary>
        /// Range for bass levels on the control side. The device works on a signed scale, so
        /// _setBass subtracts OFFSET before it sends a level (0..20 becomes -10..10) and
        /// parseSystemStat adds the same 10 back when it reads one.
        /// </summary>
        internal enum Bass
        {
            MIN = 0,
            MAX = 20,
            OFFSET = 10
        }

        /// <summary>
        /// Same control-side range and offset of 10 as Bass, used by _setTreble and parseSystemStat
        /// for treble.
        /// </summary>
        internal enum Treble
        {
            MIN = 0,
            MAX = 20,
            OFFSET = 10
        }

        /// <summary>
        /// Range for lipsync levels; OFFSET is 0, so _setLipsync sends levels 0 to 20 unchanged.
        /// </summary>
        internal enum Lipsync
        {
            MIN = 0,
            MAX = 20,
            OFFSET = 0
        }

        /// <summary>
        /// Range of EQ values that ZoneSetEQ accepts, 1 to 6. OFFSET is 0, so the accepted value
        /// goes into the command unchanged.
        /// </summary>
        internal enum EQ
        {
            MIN = 1,
            MAX = 6,
            OFFSET = 0
        }

        /// <summary>
        /// Largest number of analog zones; Init lowers the exposed count for the 2- and 3-zone
        /// models, but the slot layout always reserves four analog slots.
        /// </summary>
        public const int NUM_ANALOG_ZONES = 4;
        /// <summary>
        /// Analog plus digital zones (4 + 2). It is the number of zone slots before the group slots
        /// in every per-slot array.
        /// </summary>
        public const int NUM_ZONES = 6;
        public const int NUM_GROUPS = 4;
        public const int FIRST_DIGITAL_ZONE = 5; // number of the first digital zone, there are 2 digital zones on CM

        /// <summary>
        /// Column order of one zone row in the SYSTEMSTAT table. COUNT is the number of columns
        /// (11) and parseSystemStat uses it as the row stride, so the members must stay in the
        /// device's column order.
        /// </summary>
        private enum CSVMap
        {
            NAME,
            NUMBER,
            POWER_STATE,
            INPUT,
            VOLUME,
            BASS,
            TREBLE,
            EQ,
            GROUP,
            TEMP,
            SIG_SENSE,
            COUNT
        }
        #endregion

        #region IDisposable
        /// <summary>
        /// Set once by Dispose(bool) so that a second Dispose call does nothing.
        /// </summary>
        private bool disposed = false;
        #endregion

        #region MessageHandlerBase
        /// <summary>
        /// Queues commands and routes replies to the Process* callbacks. It is created in the
        /// constructor and replaced by StartComms or CreateSerialConnection.
        /// </summary>
        private MsgHandlerCM _msgHandler;
        #endregion

        #region connection values
        private string _ipAddress;
        private ushort _port;
        private ushort _pollTime;
        /// <summary>
        /// Set only by CreateSerialConnection; SetSerialRx needs it to exist.
        /// </summary>
        private J_SerialPort _serialPort;
        #endregion

        #region IDanteSwitcher implementation
        /// <summary>
        /// Three states: null until the first connection event, then true or false.
        /// ConnectionStateChanged compares against it so that each change is reported once.
        /// </summary>
        private bool? _connected = null;
        public bool? Connected { get { return _connected; } }

        private DanteDevice _danteInfo;
        /// <summary>
        /// The setter stores a new DanteDevice built from four fields of the value, so later
        /// changes to the caller's object do not reach this instance; a null value throws when its
        /// fields are read.
        /// </summary>
        public DanteDevice DanteInfo
        {
            get
            {
                return _danteInfo;
            }
            set
            {
                this._danteInfo = new DanteDevice {
                    ipAddress = value.ipAddress,
                    port = value.port,
                    id = value.id,
                    model = value.model
                };
            }
        }

        /// <summary>
        /// Output IDs of the zones the model exposes; Init sizes it to 2, 3 or 4.
        /// </summary>
        private ushort[] _analogZones;
        public ushort[] AnalogZones { get { return _analogZones; } }

        private ushort[] _digitalZones;
        public ushort[] DigitalZones { get { return _digitalZones; } }

        /// <summary>
        /// Output ID for each slot: 0 to 3 analog, 4 and 5 digital, 6 to 9 groups. OutputToIndex
        /// maps an ID back to its slot. It stays null until Init, and the level callbacks read it
        /// when they run.
        /// </summary>
        private ushort[] _zonesAndGroups;

        private DeviceConnections _connectionCounts;
        public DeviceConnections ConnectionCounts { get { return _connectionCounts; } }

        /// <summary>
        /// One flag per input pair. An entry is true when the INPUTMODE? reply for that pair
        /// contains "Split". AdjustSourceForStereo reads it to decide whether a mono analog source
        /// is turned into its stereo pair.
        /// </summary>
        private bool[] _inputsMode = new bool[SwitcherCM.NUM_ZONES + SwitcherCM.NUM_GROUPS];

        public DeviceFeedbackDelegate ConnectedDelegate { get; set; }
        public DeviceStringFeedbackDelegate ConnectionStatusTextDelegate { get; set; }

        public DeviceFeedbackDelegate TemperatureDelegate { get; set; }
        public DeviceStringFeedbackDelegate TemperatureStatusDelegate { get; set; }
        public DeviceFeedbackDelegate VoltageDelegate { get; set; }
        public DeviceStringFeedbackDelegate VoltageStatusDelegate { get; set; }

        public OutputFeedbackDelegate ZoneShortDelegate { get; set; }
        public OutputFeedbackDelegate ZonePowerDelegate { get; set; }
        public OutputFeedbackDelegate ZoneMuteDelegate { get; set; }
        public OutputFeedbackDelegate ZoneVolumeDelegate { get; set; }
        public OutputFeedbackDelegate ZoneBassDelegate { get; set; }
        public OutputFeedbackDelegate ZoneTrebleDelegate { get; set; }
        public OutputFeedbackDelegate ZoneInputDelegate { get; set; }
        public OutputFeedbackDelegate ZoneLoudnessDelegate { get; set; }
        public OutputFeedbackDelegate ZoneLipsyncDelegate { get; set; }
        public OutputFeedbackDelegate ZoneEQDelegate { get; set; }
        public OutputFeedbackDelegate ZoneGroupDelegate { get; set; }

        public DeviceStringFeedbackDelegate SerialTxDelegate { get; set; }
        public DeviceFeedbackDelegate ProtectionDelegate { get; set; }

        /// <summary>
        /// Receive buffer size passed to TCPSocketClient.Initialise in StartComms.
        /// </summary>
        private int _ipBufferSize = Socket.DEFAULT_BUFFERSIZE;
        /// <summary>
        /// One level handler per slot for each adjustable level, indexed the same way as
        /// _zonesAndGroups.
        /// </summary>
        private Janus.Components.LevelHandler[] _zoneVolume = new Janus.Components.LevelHandler[NUM_ZONES + NUM_GROUPS];
        private Janus.Components.LevelHandler[] _zoneBass = new Janus.Components.LevelHandler[NUM_ZONES + NUM_GROUPS];
        private Janus.Components.LevelHandler[] _zoneTreble = new Janus.Components.LevelHandler[NUM_ZONES + NUM_GROUPS];
        private Janus.Components.LevelHandler[] _zoneLipsync = new Janus.Components.LevelHandler[NUM_ZONES + NUM_GROUPS];
        /// <summary>
        /// Connects every slot's level handlers to this class. onOutputLevelChange sends the level
        /// to the device through the _set* methods. onFeedbackLevelChange only reports it through
        /// the matching delegate. LevelHandler decides when each of them runs.
        /// </summary>
        private void _initLevelHandlers() {
            for (int i = 0; i < NUM_ZONES + NUM_GROUPS; i++) {
                // The value is copied so that each anonymous delegate keeps its own slot number.
                // All delegates would share the single loop variable i otherwise, and would all
                // see its final value of 10.
                int index = i;

                this._zoneVolume[index] = new Janus.Components.LevelHandler(0, 100);
                this._zoneVolume[index].onOutputLevelChange = delegate(float level) {
                    DBG.d("_volume.onOutputLevelChange, output index " + index + " = " + level);
                    // The zone ID is looked up when the callback runs, not when it is created, so
                    // the handlers can be built in the constructor before Init fills
                    // _zonesAndGroups.
                    ushort zone = this._zonesAndGroups[index];
                    this._setVolume(zone,(ushort)level);
                    // For a group slot this also reports the new level on every member zone.
                    // Sending one group command changes all of them on the device.
                    this._groupFeedback(zone,ZoneVolumeDelegate, (ushort)level);
                };

                this._zoneVolume[index].onFeedbackLevelChange = delegate(float level) {
                    DBG.d("_volume.onFeedbackLevelChange, output index " + index + " = " + level);
                    if(ZoneVolumeDelegate != null) {
                        ZoneVolumeDelegate(this._zonesAndGroups[index], (ushort)level);
                    }
                };
        
                // Bass handlers work on the control-side range 0 to 20; the device offset is
                // applied only in _setBass.
                this._zoneBass[index] = new Janus.Components.LevelHandler(0, 20);
                this._zoneBass[index].onOutputLevelChange = delegate(float level) {
                    DBG.d("_bass.onOutputLevelChange, output index " + index + " = " + level);
                    ushort zone = this._zonesAndGroups[index];
                    this._setBass(zone,(ushort)level);
                    this._groupFeedback(zone,ZoneBassDelegate, (ushort)level);
                };
                this._zoneBass[index].onFeedbackLevelChange = delegate(float level) {
                    DBG.d("_bass.onFeedbackLevelChange, output index " + index + " = " + level);
                    if(ZoneBassDelegate != null) {
                        ZoneBassDelegate(this._zonesAndGroups[index], (ushort)level);
                    }
                };
        
                this._zoneTreble[index] = new Janus.Components.LevelHandler(0, 20);
                this._zoneTreble[index].onOutputLevelChange = delegate(float level) {
                    DBG.d("_treble.onOutputLevelChange, output index " + index + " = " + level);
                    ushort zone = this._zonesAndGroups[index];
                    this._setTreble(zone,(ushort)level);
                    this._groupFeedback(zone,ZoneTrebleDelegate, (ushort)level);
                };
                this._zoneTreble[index].onFeedbackLevelChange = delegate(float level) {
                    DBG.d("_treble.onFeedbackLevelChange, output index " + index + " = " + level);
                    if (ZoneTrebleDelegate != null) {
                        ZoneTrebleDelegate(this._zonesAndGroups[index], (ushort)level);
                    }
                };

                // Lipsync output changes go only to the device. Unlike volume, bass and treble,
                // there is no _groupFeedback call here.
                this._zoneLipsync[index] = new Janus.Components.LevelHandler(0, 20);
                this._zoneLipsync[index].onOutputLevelChange = delegate(float level) {
                    DBG.d("_lipsync.onOutputLevelChange, output index " + index + " = " + level);
                    this._setLipsync(this._zonesAndGroups[index],(ushort)level);
                };

                this._zoneLipsync[index].onFeedbackLevelChange = delegate(float level) {
                    DBG.d("_lipsync.onFeedbackLevelChange, output index " + index + " = " + level);
                    if(ZoneLipsyncDelegate != null) {
                        ZoneLipsyncDelegate(this._zonesAndGroups[index], (ushort)level);
                    }
                };

            }
        }

        /// <summary>
        /// Does nothing unless a delegate is given and the ID is a group. The group number is the
        /// group index plus one, because _zoneGroup uses 0 for "no group". For example, group index
        /// 1 matches zones whose _zoneGroup entry is 2. Only the six zone slots are checked.
        /// </summary>
        private void _groupFeedback(ushort zoneOrGroup, OutputFeedbackDelegate feedback, ushort value) {
            if (feedback != null && ConnectionID.IsGroupID(zoneOrGroup)) {
                int group = ConnectionID.IndexFromID(zoneOrGroup) + 1;
                for(int i=0;i<NUM_ZONES;i++) {
                    if(this._zoneGroup[i] == group) {
                        feedback(this._zonesAndGroups[i], value);
                    }
                }
            }
        }
        #endregion

        #region member properties
        /// <summary>
        /// Last mute state this class commanded for each slot, indexed by OutputToIndex. Only
        /// ZoneSetMute writes it, and ZoneMuteToggle reads it to choose the opposite state.
        /// </summary>
        private ushort[] _muteFeedback = new ushort[NUM_ZONES + NUM_GROUPS];

        /// <summary>
        /// Filled only by parseSystemStat from the GROUP column. _groupFeedback and SetGroup read
        /// it.
        /// </summary>
        private int[] _zoneGroup = new int[NUM_ZONES]; /* Contains the group number of each zone, 0 = no group */
        #endregion

        #region Constructors
        public SwitcherCM()
            : base()
        {
            // A handler with no transport is created here so that _msgHandler is never null.
            // StartComms and CreateSerialConnection later attach the real connection.
            this._msgHandler = new MsgHandlerCM(this);
            this._initLevelHandlers();

            /* Setup arrays */
            for (int i = 0; i < NUM_ZONES + NUM_GROUPS; i++) {
                // New int/ushort arrays already start at zero; this loop sets the same all-unmuted
                // state explicitly.
                this._muteFeedback[i] = 0;
            }
        }
        #endregion

        #region methods

        #region ID Mapping
        /// <summary>
        /// Turns an output ID into its slot in the per-slot arrays. Digital zones move past the
        /// four analog slots and any other type counts as a group after the six zones. For example,
        /// digital index 1 gives slot 5, analog index 2 gives slot 2, and group index 3 gives slot
        /// 9.
        /// </summary>
        public int OutputToIndex(ushort output)
        {
            ushort outType = ConnectionID.IDType(output);
            int outIndex = ConnectionID.IndexFromID(output);
            switch (outType)
            {
                case ConnectionID.TYPE_DIGITAL: return outIndex + NUM_ANALOG_ZONES;
                case ConnectionID.TYPE_ANALOG: return outIndex;
                default: return outIndex + NUM_ZONES;
            }
        }

        public ushort IndexToOutput(int index) {
            // An index at or past the array length returns 0 instead of an ID. Before Init the
            // array is null.
            if(index < this._zonesAndGroups.Length) {
                return this._zonesAndGroups[index];
            }
            return 0;
        }
        #endregion

        #region CLI
        /// <summary>
        /// Helper for processing Console commands
        /// This method is for debugging purposes.  Is not required.
        /// </summary>
        /// <param name="cmd">string from CLI</param>
        public void ConsoleCommand(SimplSharpString cmd)
        {
            // Commands are split on single spaces. Any first word containing "debug" in any letter
            // case hands all the words to the shared debug handler.
            string[] split = cmd.ToString().Split(' ');

            if (split[0].ToLower().Contains("debug"))
            {
                Janus.Debug.Debug.ConsoleCommand(split);
                DBG.d("Debugging has been enabled");
            }
        }
        #endregion

        /* Helper functions */
        /// <summary>
        /// Parses global system information
        /// </summary>
        /// <param name="info">the string sent by device</param>
        public void ParseSystemInfo(string info)
        {
            // Matches a line such as "GLOBAL TEMP: 70 F & GOOD": group 1 is the whole-number
            // reading and group 2 is the one-word status. A number above 65535 makes UInt16.Parse
            // throw.
            string tempRegex = @"GLOBAL TEMP: (\d+) F & (\w+)";
            Match match = Regex.Match(info, tempRegex, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                DBG.v("match :: " + match.Groups[1].Value);
                DBG.v("match :: " + match.Groups[2].Value);
                if (TemperatureDelegate != null)
                {
                    TemperatureDelegate(UInt16.Parse(match.Groups[1].Value));
                }

                if (TemperatureStatusDelegate != null)
                {
                    TemperatureStatusDelegate(match.Groups[2].Value);
                }
            }


            // Needs digits, with an optional fraction that is dropped, followed by " & " after the
            // label. Group 1 goes to VoltageDelegate as a number and group 2 to
            // VoltageStatusDelegate as text.
            string voltRegex = @"GLOBAL VOLTAGE: (\d+)(?:\.\d+)? & (\w+)";
            match = Regex.Match(info, voltRegex, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                DBG.v("match :: " + match.Groups[1].Value);
                DBG.v("match :: " + match.Groups[2].Value);
                if (VoltageDelegate != null)
                {
                    VoltageDelegate(UInt16.Parse(match.Groups[1].Value));
                }

                if (VoltageStatusDelegate != null)
                {
                    VoltageStatusDelegate(match.Groups[2].Value);
                }
            }

            // Protection is reported as 1 only when this exact phrase appears, in any letter case.
            // Any other text, including text with no protection line at all, reports 0.
            string protectionRegex = "GLOBAL PROTECTION: Normal";
            match = Regex.Match(info, protectionRegex, RegexOptions.IgnoreCase);
            if (match.Success)
            {
                DBG.v("protection normal");
                if (ProtectionDelegate != null)
                {
                    ProtectionDelegate(1);
                }
            }
            else
            {
                DBG.v("protection off");
                if (ProtectionDelegate != null)
                {
                    ProtectionDelegate(0);
                }
            }
        }

        /// <summary>
        /// Reads the zone table that follows the global lines of a SYSTEMSTAT reply. It sends
        /// power, input, EQ and group feedback directly, and passes volume, bass and treble to the
        /// level handlers. It also records each zone's group for later group feedback and toggling.
        /// </summary>
        public void parseSystemStat(string csv)
        {
            string rn = "\r\n";

            DBG.v("parseSystemStat :: " + csv.IndexOf(rn));

            char[] delimiters = { ',', '\n' };
            // Splitting on both commas and newlines turns the table into one flat list, so field f
            // of row r is at index COUNT * r + f. A trailing '\r' stays on each row's last column,
            // which is never read.
            string[] zones = csv.Split(delimiters);

            int numFields = (int)CSVMap.COUNT;
            // Row 0 of the table is skipped; zone rows start at row 1. For example, the volume of
            // the first zone row is at index 11 * 1 + 4 = 15.
            ushort zIndex = 1;

            ushort zone;

            for (ushort i = 1; i <= NUM_ZONES; i++)
            {
                string type = zones[numFields * zIndex + (int)CSVMap.NAME];
                // Smaller models list fewer analog rows. When a row is named "Digital Out A", i
                // jumps to 5 so that row maps to slot 4, the first digital zone. On a 2-zone model
                // the rows then map to slots 0, 1, 4 and 5, and the loop ends after the next row
                // because i reaches 6.
                if (type == "Digital Out A") i = FIRST_DIGITAL_ZONE;

                zone = _zonesAndGroups[i - 1];

                string power = zones[numFields * zIndex + (int)CSVMap.POWER_STATE];
                // The power column is trimmed before the comparison; only the exact lowercase "on"
                // counts as powered.
                power = power.Trim();
                DBG.v("power: " + power + " bool " + (power == "on"));
                ushort powerState = power == "on" ? (ushort)1 : (ushort)0;
                if (ZonePowerDelegate != null) { ZonePowerDelegate(zone, powerState); }

                string input = zones[numFields * zIndex + (int)CSVMap.INPUT];  // INPUT_RPN_L
                ushort inputID = ConnectionID.NameToInputID(input);
                if (ZoneInputDelegate != null) { ZoneInputDelegate(zone, inputID); }

                string volume = zones[numFields * zIndex + (int)CSVMap.VOLUME];
                DBG.v("volume: " + volume);
                ushort volValue = ushort.Parse(volume);
                // A missing column makes the list index throw, and a non-numeric value makes the
                // Parse calls in this loop throw; nothing in this method catches either.
                this._zoneVolume[i - 1].UpdateLevelToActualValue(volValue);

                // offset -10
                string bass = zones[numFields * zIndex + (int)CSVMap.BASS];
                DBG.v("bass: " + bass);
                int bassValue = int.Parse(bass);
                // The device reports bass from -10 to 10 and the handler holds 0 to 20. For
                // example, "-4" becomes 6 and "10" becomes 20.
                bassValue = bassValue + (int)Bass.OFFSET;
                this._zoneBass[i - 1].UpdateLevelToActualValue(bassValue);

                string treble = zones[numFields * zIndex + (int)CSVMap.TREBLE];
                DBG.v("treble: " + treble);
                // offset -10
                // Same shift as bass: a reported "3" becomes a handler level of 13.
                int trebleValue = int.Parse(treble);
                trebleValue = trebleValue + (int)Treble.OFFSET;
                this._zoneTreble[i - 1].UpdateLevelToActualValue(trebleValue);

                string eq = zones[numFields * zIndex + (int)CSVMap.EQ];
                DBG.v("eq: " + eq);
                // Takes the signed number at the end of the EQ column. A negative value is
                // reported as 7, anything else is increased by one. For example, "2" is reported
                // as 3 and "-1" as 7.
                string eqRegex = @"(-?\d+)$";
                Match match = Regex.Match(eq, eqRegex, RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    DBG.v("match :: " + match.Groups[1].Value);
                    int eqValue = int.Parse(match.Groups[1].Value);
                    if (eqValue < 0) { eqValue = 7; }
                    else { eqValue++; }
                    DBG.v("update eq zone " + i + " eq " + eqValue);
                    if(ZoneEQDelegate != null) {
                        ZoneEQDelegate(zone, (ushort)eqValue);
                    }
                }

                string group = zones[numFields * zIndex + (int)CSVMap.GROUP];
                DBG.v("group: " + group);
                ushort groupValue = ushort.Parse(group);
                // Group feedback is sent only for analog zones, but the value is stored for every
                // zone so that group-level feedback can reach digital members too.
                if (ZoneGroupDelegate != null && ConnectionID.IsAnalogID(zone))
                {
                    ZoneGroupDelegate(zone, groupValue);
                }
                this._zoneGroup[i - 1] = groupValue;

                // zIndex counts table rows and i counts slots. They move apart after the jump to
                // the digital zones.
                ++zIndex;
            }
        }
        #endregion

        #region MessageHandlerBase

        /// <summary>
        /// Standard dispose pattern. The finalizer is suppressed because Dispose(bool) has already
        /// released the message handler.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (this._msgHandler != null)
                {
					// The handler is unhooked first, so a state change raised while the connection
					// closes no longer reaches this instance.
					this._msgHandler.onConnectStateChanged -= this.ConnectionStateChanged;
                    this._msgHandler.CloseComms();
                    this._msgHandler.Dispose();
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Init
        /// </summary>
        /// <param name="ipAddress">IP address of the device</param>
        /// <param name="port">Port of TCP connection</param>
        /// <param name="pollTime">Poll time</param>
        /// <param name="model">Dante model of the device</param>
        /// <param name="danteID">Unique ID for this device</param>
        public void Init(string ipAddress, ushort port, ushort pollTime, ushort model, ushort danteID)
        {
            int i;
            ushort j;
            ushort k;

            // Defaults to four analog zones. Only the CM2 and CM3 models lower it, and an unknown
            // model number also keeps four.
            int numAnalogZones = SwitcherCM.NUM_ANALOG_ZONES;
            byte danteDeviceID = (byte)danteID;

            _ipAddress = ipAddress;
            _port = port;
            _pollTime = pollTime;

            if (Enum.IsDefined(typeof(DanteModel), (int)model)) // Specified model is valid
            {
                DanteModel modelSpecific = (DanteModel)model;

                // DanteInfo is filled only for the three 750D models. For any other model it stays
                // null, so DanteToLocalSource and LocalToDanteSource return 0 and
                // AdjustSourceForStereo treats only device 0 as local.
                if(modelSpecific == DanteModel.CM2_750D ||
                    modelSpecific == DanteModel.CM3_750D ||
                    modelSpecific == DanteModel.CM4_750D) {
                    this._danteInfo = new DanteDevice { id = (byte)danteID, model = modelSpecific, ipAddress = ipAddress, port = port };
                }

                switch (modelSpecific)
                {
                    case DanteModel.CM2_750D: numAnalogZones = 2; break;
                    case DanteModel.CM3_750D: numAnalogZones = 3; break;
                }
            }

            // Init must run before StartComms, the heartbeat or any level change. These arrays are
            // read by the level callbacks, MessageSendHeartbeat and the source mapping methods.
            _analogZones = new ushort[numAnalogZones];
            _digitalZones = new ushort[2];
            _zonesAndGroups = new ushort[SwitcherCM.NUM_ZONES + SwitcherCM.NUM_GROUPS];

            // All four analog slots always get an ID, even on smaller models, so slot numbers stay
            // fixed; only the first numAnalogZones are exposed through AnalogZones.
            for (i = 0; i < SwitcherCM.NUM_ANALOG_ZONES; i++)
            {
                this._zonesAndGroups[i] = ConnectionID.ConstructOutputID(danteDeviceID, false, ConnectionID.TYPE_ANALOG, (ushort)i);
                if (i < numAnalogZones) { this._analogZones[i] = this._zonesAndGroups[i]; }
            }
            for (j = 0; j < 2; j++)
            {
                this._digitalZones[j] = ConnectionID.ConstructOutputID(danteDeviceID, true, ConnectionID.TYPE_DIGITAL, (ushort)j);
                // Digital zones take slots 4 and 5, which matches the +4 offset in OutputToIndex.
                this._zonesAndGroups[j + NUM_ANALOG_ZONES] = this._digitalZones[j];
            }
            for (k = 0; k < NUM_GROUPS; k++)
            {
                // Groups take slots 6 to 9, which matches the +NUM_ZONES offset in OutputToIndex.
                this._zonesAndGroups[k + NUM_ZONES] = ConnectionID.ConstructOutputID(danteDeviceID, true, ConnectionID.TYPE_GROUP, (ushort)k);
            }
            // Input and output counts advertised to the control system. The input numbers are
            // fixed, while the analog output count follows the model.
            this._connectionCounts = new DeviceConnections
            {
                AnalogInputs = 8,
                DigitalInputs = 2,
                NonACDanteInputs = 8,
                AnalogOutputs = numAnalogZones,
                DigitalOutputs = this._digitalZones.Length,
                Groups = SwitcherCM.NUM_GROUPS
            };
        }

        public void StartComms()
        {
            // An invalid address leaves the current handler, including the transport-less one from
            // the constructor, in place and opens nothing.
            if (!Janus.Utils.IP.validateIPv4Address(this._ipAddress))
            {
                DBG.e("CreateTCPConnection, Bad address passed as argument - " + this._ipAddress);
                return;
            }

            // A previous handler is unhooked, closed and disposed before it is replaced, so two
            // connections never feed this instance at once.
            if (this._msgHandler != null)
            {
                DBG.i("Close old TCP connection");
                this._msgHandler.onConnectStateChanged -= this.ConnectionStateChanged;
                this._msgHandler.CloseComms();
                this._msgHandler.Dispose();
            }

            DBG.i("CreateTCPConnection,  " + this._ipAddress + " port = " + this._port);

            // Create/initialise communications layer
            TCPSocketClient tcp = new TCPSocketClient();
            // The transport is initialised before the message handler wraps it, using the address,
            // port and buffer size stored by Init.
            tcp.Initialise(this._ipAddress, this._port, _ipBufferSize);

            this._msgHandler = new MsgHandlerCM(this);
			// The handler subscribes before OpenComms so that the first state change, including an
			// immediate connect, is not missed.
			this._msgHandler.onConnectStateChanged += ConnectionStateChanged;
            this._msgHandler.Initialize(tcp);
            this._msgHandler.OpenComms();
        }


        /// <summary>
        /// Sets up the same message handler over a serial port instead of TCP. Bytes going out
        /// leave through serialOut and SerialTxDelegate, and bytes coming in must be passed to
        /// SetSerialRx.
        /// </summary>
        public void CreateSerialConnection()
        {
            _serialPort = new J_SerialPort();
            _serialPort.SerialTxDelegate = this.serialOut;
            DBG.i("Serial connection created");

            // As in StartComms, the previous handler is unhooked, closed and disposed first.
            if (this._msgHandler != null)
            {
                this._msgHandler.onConnectStateChanged -= this.ConnectionStateChanged;
                this._msgHandler.CloseComms();
                this._msgHandler.Dispose();
            }

            this._msgHandler = new MsgHandlerCM(this);
			this._msgHandler.onConnectStateChanged += ConnectionStateChanged;
            this._msgHandler.Initialize(_serialPort);
            this._msgHandler.OpenComms();
        }

        /// <summary>
        /// Sends outgoing serial text to the control system through SerialTxDelegate; the text is
        /// dropped when no delegate is set.
        /// </summary>
        private void serialOut(SimplSharpString strMessage)
        {
            if (SerialTxDelegate != null)
            {
                SerialTxDelegate(strMessage);
            }
        }

        public void SetSerialRx(string msg)
        {
            // Works only after CreateSerialConnection has created the port.
            _serialPort.SimplRxSerialMessage(msg);
        }

        /// <summary>
        /// Send connection status to delegates.
        /// </summary>
        /// <param name="connStatus">Status string</param>
        /// <param name="connState">Status state</param>
        private void SendConnStatus(SimplSharpString connStatus, ushort connState)
        {
            // Text and state are sent separately; either delegate can be left unset.
            if (ConnectionStatusTextDelegate != null)
            {
                ConnectionStatusTextDelegate(connStatus);
            }
            if (ConnectedDelegate != null)
            {
                ConnectedDelegate(connState);
            }
        }

        /// <summary>
        ///  Handles Connection State Changed Events
        /// </summary>
        /// <param name="newState"></param>
        /// <param name="oldState"></param>
		private void ConnectionStateChanged(int newState, int oldState)
		{
			// Only OPERATIONAL counts as connected; every other state is handled as a
			// disconnect.
			if (newState == MessageHandler.MessageHandlerBase.OPERATIONAL)
			{
				/* Dispatch connection message when the communication layer is up */
				DBG.i("CONNECTED");
				// Connect is reported only on a change from null or false. When it is reported,
				// the heartbeat queues the first round of status queries.
				if (_connected != true || !_connected.HasValue)
				{
					_connected = true;
					this.SendConnStatus("CONNECTED", 1);
					this.MessageSendHeartbeat();
				}
			}
			else // we are disconnected, send from wherever
			{
				DBG.i("DISCONNECTED");
				// Disconnect is reported only after a real connection. A disconnect while the
				// state is still null leaves it null and sends nothing.
				if (_connected == true)
				{
					_connected = false;
					this.SendConnStatus("DISCONNECTED", 0);
				}
			}
		}

        #endregion

		/// <summary>
		/// Toggles the mute state for the specified output. 
		/// </summary>
		/// <param name="output">Output index.</param>
		public void ZoneMuteToggle(ushort output)
		{
			DBG.d("SwitcherMute()");
			// The new state is worked out from the locally stored state, not from the device: a
			// stored 0 sends mute (1), and any other stored value sends unmute.
			this.ZoneSetMute(output, (this._muteFeedback[this.OutputToIndex(output)] == 0) ? (ushort)1 : (ushort)0);
		}

		public void ZoneSetMute(ushort output, ushort muteOn)
		{
			DBG.d("SwitcherSetMute() " + muteOn);
			string zone = ConnectionID.OutputIDToName(output);
			// The command is the zone name followed by "mute" or "unmute"; any nonzero muteOn
			// means mute.
			string cmd = zone + ((muteOn != 0) ? "mute" : "unmute");
			this._msgHandler.SendMessage(cmd, "MUTE" + output);

			// The stored state and the feedback are updated as soon as the command is queued,
			// without waiting for the device to confirm.
			this._muteFeedback[this.OutputToIndex(output)] = muteOn;
			if (this.ZoneMuteDelegate != null)
			{
				this.ZoneMuteDelegate(output, muteOn);
			}
		}

        public void DeviceOn()
        {
            DBG.d("DevicePowerOn()");
            // Whole-unit power uses the bare "power1"/"power0" commands, with no zone name in
            // front.
            this._msgHandler.SendMessage("power1", "POWER");
        }

        public void DeviceOff()
        {
            DBG.d("DevicePowerOff()");
            this._msgHandler.SendMessage("power0", "POWER");
        }

        public void ZoneSetPower(ushort output, ushort powerOn)
        {
            DBG.d("SwitcherPower() " + powerOn);
            string zone = ConnectionID.OutputIDToName(output);
            // Powers one zone with "<zone>on" or "<zone>off" and reports the requested state right
            // away.
            string cmd = zone + ((powerOn != 0) ? "on" : "off");
            this._msgHandler.SendMessage(cmd, "POWER" + output);
            if (this.ZonePowerDelegate != null)
            {
                this.ZonePowerDelegate(output, powerOn);
            }
        }

        public void ZoneSetVolume(ushort output, ushort value)
        {
            // The value is stored in the level handler, not sent here. The only path to the device
            // is the handler's onOutputLevelChange callback set in _initLevelHandlers.
            int zi = this.OutputToIndex(output);

            DBG.d("SwitcherSetVolume() " + zi);
            this._zoneVolume[zi].Level = value;
            this._zoneVolume[zi].UpdateLevelToActualValue(value);
        }
        private void _setVolume(ushort output, ushort value) {
            // Values outside 0 to 100 are logged and dropped. For example, 35 sent to a zone
            // becomes "<zone>setvol35".
            if(value >= (ushort)Volume.MIN && value <= (ushort)Volume.MAX) {
                string zone = ConnectionID.OutputIDToName(output);
                string cmd = zone + "setvol" + value;
                this._msgHandler.SendMessage(cmd, "SET_VOLUME" + output);

                // Group IDs get direct feedback here because the device will not report a level
                // for a group.
                if (this.ZoneVolumeDelegate != null && ConnectionID.IsGroupID(output))
                {
                    this.ZoneVolumeDelegate(output, value);
                }
            } else {
                DBG.d("setVolume Out Of Range - zone: " + output + " value: " + value);
            }
        }

        public void ZoneSetVolumeStep(ushort output, ushort state)
        {
            // Groups are stepped on the device with "vol+" or "vol-", since no level handler
            // tracks a group's stepped level. Zones are stepped in their handler.
            if (ConnectionID.IsGroupID(output))
            {
                this._msgHandler.SendMessage(ConnectionID.OutputIDToName(output) + "vol" + ((state == 0) ? "-" : "+"), "GROUP_VOL" + output);
            }
            else
            {
                int zi = this.OutputToIndex(output);

                DBG.d("ZoneSetVolumeStep " + zi + " state: " + state);
                // Any nonzero state steps up and 0 steps down. The stepped level is then passed to
                // UpdateLevelToActualValue.
                if (state != 0)
                {
                    // up
                    this._zoneVolume[zi].StepUp();
                }
                else
                {
                    // down
                    this._zoneVolume[zi].StepDown();
                }
                this._zoneVolume[zi].UpdateLevelToActualValue(this._zoneVolume[zi].Level);
            }
        }

        public void ZoneSetBass(ushort output, ushort value)
        {
            int zi = this.OutputToIndex(output);
            DBG.d("SwitcherSetBass()");
            this._zoneBass[zi].Level = value;
            this._zoneBass[zi].UpdateLevelToActualValue(value);
        }
        public void _setBass(ushort output, ushort value) {
            DBG.d("SwitcherSetBass()");
            // The control level is shifted down by 10 for the device. For example, 14 becomes
            // "setbass4" and 3 becomes "setbass-7". Values above 20 are logged and dropped.
            if(value >= (ushort)Bass.MIN && value <= (ushort)Bass.MAX) {
                string zone = ConnectionID.OutputIDToName(output);
                string cmd = zone + "setbass" + (value - (int)Bass.OFFSET);
                this._msgHandler.SendMessage(cmd, "SET_BASS" + output);
                if(this.ZoneBassDelegate != null && ConnectionID.IsGroupID(output)) {
                    this.ZoneBassDelegate(output, value);
                }
            } else {
                DBG.d("setBass Out Of Range - zone: " + output + " value: " + value);
            }
        }
        public void ZoneSetBassStep(ushort output, ushort state)
        {
            // Same group and zone split as ZoneSetVolumeStep, using "bass+" or "bass-" for groups.
            if (ConnectionID.IsGroupID(output))
            {
                this._msgHandler.SendMessage(ConnectionID.OutputIDToName(output) + "bass" + ((state == 0) ? "-" : "+"), "GROUP_BASS" + output);
            }
            else
            {
                int zi = this.OutputToIndex(output);

                DBG.d("ZoneSetBassStep " + zi + " state: " + state);
                if (state != 0)
                {
                    // up
                    this._zoneBass[zi].StepUp();
                }
                else
                {
                    // down
                    this._zoneBass[zi].StepDown();
                }
                this._zoneBass[zi].UpdateLevelToActualValue(this._zoneBass[zi].Level);
            }
        }

        public void ZoneSetTreble(ushort output, ushort value)
        {
            int zi = this.OutputToIndex(output);
            DBG.d("SwitcherSetTreble()");
            this._zoneTreble[zi].Level = value;
            this._zoneTreble[zi].UpdateLevelToActualValue(value);
        }
        public void _setTreble(ushort output, ushort value)
        {
            DBG.d("SwitcherSetTreble()");
            if(value >= (ushort)Treble.MIN && value <= (ushort)Treble.MAX) {
                string zone = ConnectionID.OutputIDToName(output);
                // Shifted like bass: a control level of 20 sends "settreble10" and 0 sends
                // "settreble-10".
                string cmd = zone + "settreble" + (value - (int)Treble.OFFSET);
                this._msgHandler.SendMessage(cmd, "SET_TREBLE" + output);
                if(this.ZoneTrebleDelegate != null && ConnectionID.IsGroupID(output)) {
                    this.ZoneTrebleDelegate(output, value);
                }
            } else {
                DBG.d("setTreble Out Of Range - zone: " + output + " value: " + value);
            }
        }
        public void ZoneSetTrebleStep(ushort output, ushort state)
        {
            // Same group and zone split as ZoneSetVolumeStep, using "treble+" or "treble-" for
            // groups.
            if (ConnectionID.IsGroupID(output))
            {
                this._msgHandler.SendMessage(ConnectionID.OutputIDToName(output) + "treble" + ((state == 0) ? "-" : "+"), "GROUP_TREBLE" + output);
            }
            else
            {
                int zi = this.OutputToIndex(output);

                DBG.d("ZoneSetTrebleStep " + zi + " state: " + state);
                if (state != 0)
                {
                    // up
                    this._zoneTreble[zi].StepUp();
                }
                else
                {
                    // down
                    this._zoneTreble[zi].StepDown();
                }
                this._zoneTreble[zi].UpdateLevelToActualValue(this._zoneTreble[zi].Level);
            }
        }

        public void ZoneSetLoudness(ushort output, ushort state)
        {
            DBG.d("ZoneSetLoudness " + output + " " + state);
            // Any nonzero state becomes 1, so the command is always "loudness0" or "loudness1".
            state = (state == 0) ? (ushort)0 : (ushort)1;
            string zone = ConnectionID.OutputIDToName(output);
            string cmd = zone + "loudness" + state;
            this._msgHandler.SendMessage(cmd, "LOUDNESS" + output);

            // send feedback after sending command, hardware may/ may not send back feedback
            if (this.ZoneLoudnessDelegate != null)
            {
                this.ZoneLoudnessDelegate(output, state);
            }
        }

        public void ZoneSetEQ(ushort output, ushort value)
        {
            DBG.d("ZoneSetEQ()");
            // Only 1 to 6 is sent; the value is appended unchanged and reported right away. Values
            // outside that range are logged and dropped.
            if(value >= (ushort)EQ.MIN && value <= (ushort)EQ.MAX) {
                string zone = ConnectionID.OutputIDToName(output);
                string cmd = zone + "eq" + (value + (int)EQ.OFFSET);
                this._msgHandler.SendMessage(cmd, "SET_EQ" + output);

                if (this.ZoneEQDelegate != null)
                {
                    this.ZoneEQDelegate(output, value);
                }
            } else {
                DBG.d("setEQ Out Of Range - zone: " + output + " value: " + value);
            }
        }

        public void ZoneSetLipsync(ushort output, ushort value)
        {
            // Like ZoneSetVolume, this only stores the level; the handler's output callback calls
            // _setLipsync.
            int zi = this.OutputToIndex(output);
            DBG.d("SwitcherSetLipsync()");
            this._zoneLipsync[zi].Level = value;
            this._zoneLipsync[zi].UpdateLevelToActualValue(value);
        }
        public void _setLipsync(ushort output, ushort value)
        {
            DBG.d("_setLipsync()");
            if(value >= (ushort)Lipsync.MIN && value <= (ushort)Lipsync.MAX) {
                string zone = ConnectionID.OutputIDToName(output);
                // Values 0 to 20 are sent unchanged, for example "<zone>setlipsync12". There is no
                // group feedback for lipsync.
                string cmd = zone + "setlipsync" + (int)(value + Lipsync.OFFSET);
                this._msgHandler.SendMessage(cmd, "SET_LIPSYNC_" + output);
            } else {
                DBG.d("setLipsync Out Of Range - zone: " + output + " value: " + value);
            }
        }
        public void ZoneSetLipsyncStep(ushort output, ushort state)
        {
            // Lipsync has no group branch, so a group ID is stepped in the group's slot handler.
            int zi = this.OutputToIndex(output);
            DBG.d("ZoneSetLipsyncStep " + output + " " + state);
            if (state != 0)
            {
                // up
                this._zoneLipsync[zi].StepUp();
            }
            else
            {
                // down
                this._zoneLipsync[zi].StepDown();
            }
            this._zoneLipsync[zi].UpdateLevelToActualValue(this._zoneLipsync[zi].Level);
        }

        public void ZoneSetAudioInput(ushort output, ushort input)
        {
            DBG.d("SwitcherSetAudioInput " + input + " " + output);
            // An input of 0 powers the zone off instead of selecting a source.
            if (input == 0)
            {
                // turn off unit when input none
                this.ZoneSetPower(output, 0);
            }
            else
            {
                string zone = ConnectionID.OutputIDToName(output);
                string cmd = ConnectionID.InputIDToName(input);
                // If either ID has no name, the error is logged with both IDs in hex and nothing
                // is sent or reported.
                if (zone == null || cmd == null)
                {
                    DBG.e(String.Format("Invalid switch input {0:X4} output: {1:X4}",input, output));
                    return;
                }

                // Feedback is sent before the switch command is queued.
                if (ZoneInputDelegate != null)
                {
                    ZoneInputDelegate(output, input);
                }
                this._msgHandler.SendMessage(zone + "source" + cmd, "ZONE_SWITCH" + output);
            }
        }

        public ushort AdjustSourceForStereo(ushort source)
        {
            // Only valid mono IDs are changed. Stereo or invalid IDs, and sources from another
            // device, are returned as they are.
            if (ConnectionID.IsValidID(source) && !ConnectionID.IsStereoID(source))
            {
                byte deviceID = ConnectionID.DanteDeviceFromID(source);
                // Device 0 means this local unit; a match with DanteInfo.id means this unit as
                // seen from the network.
                if (deviceID == 0 || (this.DanteInfo != null && deviceID == this.DanteInfo.id))
                {  // either local switcher or asking for local switcher from Dante
                    ushort index = ConnectionID.IndexFromID(source);
                    ushort inputAsMode = (ushort)(index / 2);
                    ushort type = ConnectionID.IDType(source);

                    // Digital and Dante mono sources are rebuilt as stereo with the same index.
                    if (type == ConnectionID.TYPE_DIGITAL || type == ConnectionID.TYPE_DANTE)
                    {
                        // needs to be forced to stereo
                        source = ConnectionID.ConstructInputID(deviceID, true, type, index);
                    }
                    else if (inputAsMode < this._inputsMode.Length && !this._inputsMode[inputAsMode])
                    {
                        // A mono analog input becomes its stereo pair (index / 2) unless that pair
                        // is marked Split. For example, mono index 5 is pair 2; if _inputsMode[2]
                        // is false the result is stereo analog 2, otherwise mono 5 is kept.
                        source = ConnectionID.ConstructInputID(deviceID, true, type, inputAsMode);
                    }
                }
            }

            return source;
        }

        public ushort DanteToLocalSource(ushort input)
        {
            byte deviceID = ConnectionID.DanteDeviceFromID(input);
            // Returns 0 unless DanteInfo is set, the ID belongs to this device and the ID is a
            // Dante type. The mapped result is always built with device 0, meaning local.
            if (this.DanteInfo == null || deviceID != this.DanteInfo.id || !ConnectionID.IsDanteID(input))
            {   // zero input 
                input = 0;
            }
            else
            {  // flip to digital if needed
                ushort index = ConnectionID.IndexFromID(input);

                if (ConnectionID.IsStereoID(input))
                {
                    // Stereo Dante indexes 0 to 3 map to analog stereo with the same index, and 4
                    // to 5 map to digital stereo index minus 4 (4 gives 0, 5 gives 1). Anything
                    // higher gives 0.
                    if (index > 5)
                    {   // Dante is > 12, Stereo max 6
                        input = 0;
                    }
                    else if (index > 3)
                    {   // digital
                        input = ConnectionID.ConstructInputID(0, true, ConnectionID.TYPE_DIGITAL, (ushort)(index - 4));
                    }
                    else
                    {   // analog
                        input = ConnectionID.ConstructInputID(0, true, ConnectionID.TYPE_ANALOG, index);
                    }
                }
                else
                {
                    // Mono Dante indexes 0 to 7 map to analog mono, and 8 to 11 map to digital
                    // mono index minus 8 (8 gives 0, 11 gives 3). Anything higher gives 0.
                    if (index > 11)
                    {   // Dante is > 12, Mono max 12
                        input = 0;
                    }
                    else if (index > 7)
                    {   // digital
                        input = ConnectionID.ConstructInputID(0, false, ConnectionID.TYPE_DIGITAL, (ushort)(index - 8));
                    }
                    else
                    {   // analog
                        input = ConnectionID.ConstructInputID(0, false, ConnectionID.TYPE_ANALOG, index);
                    }
                }
            }

            return input;
        }

        public ushort LocalToDanteSource(ushort input)
        {
            // Returns 0 for IDs that are already Dante, and whenever DanteInfo is null.
            if (ConnectionID.IsDanteID(input) || this.DanteInfo == null)
            {   // zero input, or already Dante
                input = 0;
            }
            else
            {
                ushort index = ConnectionID.IndexFromID(input);
                bool stereo = ConnectionID.IsStereoID(input);

                // Analog indexes keep their value. Digital indexes are moved past the analog
                // channels: +4 for stereo and +8 for mono. For example, digital stereo 1 becomes
                // Dante stereo 5, and digital mono 2 becomes Dante mono 10.
                if (ConnectionID.IsDigitalID(input))
                {
                    if (stereo)
                    {
                        index += 4;	// 2 mono and 2 stereo
                    }
                    else
                    {
                        index += 8;	// 4 stereo + 2 mono and 2 stereo
                    }
                }

                input = ConnectionID.ConstructInputID(this.DanteInfo.id, stereo, ConnectionID.TYPE_DANTE, index);
            }

            return input;
        }

        public void SetGroup(ushort zone, ushort group, ushort force)
        {
            // Only zone IDs are accepted, with a group from 0 to 4. Group IDs and larger groups
            // are logged and ignored.
            if (!ConnectionID.IsGroupID(zone) && group <= 4)
            {
                // Asking for the group a zone is already in, with force 0, sends group 0 and
                // removes the zone. For example, a zone in group 2 with SetGroup(zone, 2, 0) sends
                // "incGRP0", while force 1 sends "incGRP2".
                if (this._zoneGroup[this.OutputToIndex(zone)] == group && force == 0)
                {
                    group = 0;
                }
                // No local state changes here; _zoneGroup is updated only when the next SYSTEMSTAT
                // reply is parsed.
                this._msgHandler.SendMessage(ConnectionID.OutputIDToName(zone) + "incGRP" + group, null);
            }
            else
            {
                DBG.d(String.Format("setGroup - Zone {0} or Group {1} invalid", zone, group));
            }
        }

        #region Message Processing
        /// <summary>
        /// trims system stat info and forwards to systemStat processing
        /// </summary>
        /// <param name="data">message data</param>
        /// <param name="lastMsg"></param>
        internal void ProcessSystemStatMessage(string data, MsgItemCM lastMsg)
        {
            // input: SYSTEMSTAT
            // output: GLOBAL TEMP: 70 F & GOOD (20120414)
            //GLOBAL VOLTAGE: 23.91 & GOOD (20120311)
            //...Zone csv data..

            int systemInfoOffset = data.IndexOf("\r\n\r\n");
            // The first blank line ("\r\n\r\n") splits the global lines from the zone table. A
            // reply without it, or no longer than 32 characters, is logged and ignored.
            if (systemInfoOffset != -1 && data.Length > 32)
            {
                // parse system related info
                ParseSystemInfo(data.Substring(0, systemInfoOffset));

                // skip the system info and process the "rest"
                this.parseSystemStat(data.Substring(systemInfoOffset + 4));
            }
            else
            {
                DBG.w("Failed to parse SYSTEMSTAT response");
            }
        }

        /// <summary>
        /// processes mute?
        /// </summary>
        /// <param name="data">message data</param>
        /// <param name="lastMsg"></param>
        internal void ProcessMuteQuery(string data, MsgItemCM lastMsg)
        {
            DBG.d("ProcessMuteQuery: " + lastMsg.Tag + " data " + data);
            // The reply itself does not name the zone. The zone ID is parsed from the tag, which
            // MessageSendHeartbeat builds as "MUTE_" plus the zone ID.
            Match match = Regex.Match(lastMsg.Tag, @"MUTE_(\d+)", RegexOptions.IgnoreCase);
            if (!String.IsNullOrEmpty(data))
            {
                data = data.Replace("\r\n", "");
            }

            if (match.Success)
            {
                DBG.v("match :: " + match.Groups[1].Value);
                ushort zone = UInt16.Parse(match.Groups[1].Value);
                // After line breaks are removed, only the exact reply "0" means unmuted; anything
                // else, including an empty reply, reports muted. _muteFeedback keeps it for
                // ZoneMuteToggle.
                ushort mute = (data == "0") ? (ushort)0 : (ushort)1;
                this._muteFeedback[this.OutputToIndex(zone)] = mute;
                DBG.v("Mute :: " + zone + " " + mute);
                if (ZoneMuteDelegate != null)
                {
                    ZoneMuteDelegate(zone, mute);
                }
            }
        }

        internal void ProcessInputModeQuery(string data, MsgItemCM lastMsg)
        {
            // One line per input pair. The loop stops one element short of the end, leaving out
            // the text after the last newline. For example, "Stereo\nSplit\n" sets pair 0 to false
            // and pair 1 to true.
            string[] boolArray = data.Split('\n');
            if (boolArray != null && boolArray.Length > 0)
            {
                for (int i = 0; i <= boolArray.Length - 2; i++)
                {
                    this._inputsMode[i] = boolArray[i].Contains("Split");
                }
            }
        }
        public void GetInputsMode()
        {
            // The reply comes back asynchronously through ProcessInputModeQuery. Until it arrives,
            // every pair counts as not Split.
            this._msgHandler.SendMessage("INPUTMODE?", "POLL_INPUT_MODE", this.ProcessInputModeQuery);
        }
        /// <summary>
        /// processes loudness?
        /// </summary>
        /// <param name="data">message data</param>
        /// <param name="lastMsg"></param>
        internal void ProcessLoudnessQuery(string data, MsgItemCM lastMsg)
        {
            DBG.d("ProcessLoudnessQuery: " + lastMsg.Tag + " data " + data);
            // The zone ID comes from the "LOUDNESS_" tag. Any reply containing "off", in any
            // letter case, reports 0, and every other reply reports 1.
            Match match = Regex.Match(lastMsg.Tag, @"LOUDNESS_(\d+)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                DBG.v("match :: " + match.Groups[1].Value);
                ushort zone = UInt16.Parse(match.Groups[1].Value);
                ushort loudness = (ushort)(data.ToLower().Contains("off") ? 0 : 1);
                DBG.v("Loudness :: " + zone + " " + loudness);
                if (this.ZoneLoudnessDelegate != null)
                {
                    this.ZoneLoudnessDelegate(zone, loudness);
                }
            }
        }

        /// <summary>
        /// processes short
        /// </summary>
        /// <param name="data">message data</param>
        /// <param name="lastMsg"></param>
        internal void ProcessShortQuery(string data, MsgItemCM lastMsg)
        {
            DBG.d("ProcessShortQuery " + data);
            // The reply is a space-separated list of numbers, one per analog zone in slot order.
            // Extra numbers are ignored, and a shorter list only updates the zones it covers. For
            // example, "0 1 0 0" on a 2-zone model reports 0 for the first zone and 1 for the
            // second.
            string[] shorts = data.Trim().Split(' ');
            for (int i = 0; i < this.AnalogZones.Length && i < shorts.Length; i++)
            {
                ushort shortFb = ushort.Parse(shorts[i]);
                DBG.d("update zone " + i + " shortFb " + shortFb);
                if (this.ZoneShortDelegate != null)
                {
                    this.ZoneShortDelegate(this.AnalogZones[i], shortFb);
                }
            }
        }

        /// <summary>
        /// processes lipsync
        /// </summary>
        /// <param name="data">message data</param>
        /// <param name="lastMsg"></param>
        internal void ProcessLipSyncQuery(string data, MsgItemCM lastMsg)
        {
            DBG.d("ProcessLipSyncQuery " + data);
            Match match = Regex.Match(lastMsg.Tag, @"LIPSYNC_(\d+)", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                DBG.v("match :: " + match.Groups[1].Value);
                ushort zone = UInt16.Parse(match.Groups[1].Value);
                // The level is the number after "lipsync" in the reply. It goes to the level
                // handler rather than straight to ZoneLipsyncDelegate, so the handler's stored
                // level follows the device.
                match = Regex.Match(data, @"lipsync(\d+)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    DBG.v("match :: " + match.Groups[1].Value);
                    ushort lipsync = UInt16.Parse(match.Groups[1].Value);
                    DBG.v("Lipsync :: " + zone + " " + lipsync);
                    this._zoneLipsync[this.OutputToIndex(zone)].UpdateLevelToActualValue(lipsync);
                }
            }
        }
        #endregion

        public void MessageSendHeartbeat()
        {
            DBG.i("MessageSendHeartbeat");
            // Queues one full status round: the global and zone table, shorts, per-zone loudness
            // and mute, lipsync for analog zones only, and finally the input modes. Each reply
            // goes to its own callback.
            this._msgHandler.SendMessage("SYSTEMstat?", "POLL_SYSTEM", this.ProcessSystemStatMessage);
            this._msgHandler.SendMessage("SHORT?", "POLL_SHORT", this.ProcessShortQuery);

            Action<ushort[], Boolean> queryZonesState = delegate(ushort[] zones, Boolean analog)
            {
                string name;
                foreach (ushort zone in zones)
                {
                    name = ConnectionID.OutputIDToName(zone);
                    // Each per-zone tag contains the zone's output ID, because that is how the
                    // Process* callbacks find which zone a reply belongs to.
                    this._msgHandler.SendMessage(name + "loudness?", "LOUDNESS_" + zone, this.ProcessLoudnessQuery);
                    this._msgHandler.SendMessage(name + "mute?", "MUTE_" + zone, this.ProcessMuteQuery);
                    if (analog)
                    {
                        this._msgHandler.SendMessage(name + "lipsync?", "LIPSYNC_" + zone, this.ProcessLipSyncQuery);
                    }
                }
            };

            // Needs Init to have filled AnalogZones and DigitalZones; only the zones the model
            // exposes are queried.
            queryZonesState(this.AnalogZones, true);
            queryZonesState(this.DigitalZones, false);

            this.GetInputsMode();
        }

    }
}
