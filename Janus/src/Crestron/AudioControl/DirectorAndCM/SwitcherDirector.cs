/*
 * Drives one amplifier over a TCP link. Init records the address and model and builds the
 * per-model lists of zone IDs. StartComms opens the connection through a message handler and
 * queues a first round of status polls. The public Zone* methods check an ID, queue a text command
 * and usually update feedback at once. Replies come back through OnCompleteMessageReceived, which
 * parses zone replies with one pattern and otherwise routes by the tag sendToQueue attached, while
 * ParseSystemStat and ParseSystemInfo turn status reports into per-zone and global feedback. All
 * feedback leaves through the delegate properties, and caches indexed by OutputToIndex let
 * toggles, steps and paired throttle/target timers work from the last known values.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

using Crestron.SimplSharp;

using Janus.Comms;
using Janus.Debug;
using Janus.MessageHandler;
using Janus.Timer;

namespace Janus.Crestron.AudioControl.DirectorAndCM
{
    /// <summary>
    /// Init must run before any zone method, because the zone ID arrays that validation, indexing
    /// and polling read are only created there.
    /// </summary>
    public class SwitcherDirector : IDanteSwitcher, IDisposable
    {
        #region private variables

        /// <summary>
        /// This unit's Dante identity. It stays null unless Init gets a nonzero Dante ID for a
        /// Dante model or the DanteInfo setter is used, and several methods treat null as "no Dante
        /// identity".
        /// </summary>
        private DanteDevice _danteInfo;
        /// <summary>
        /// Input and output counts for the selected model, built at the end of Init.
        /// </summary>
        private DeviceConnections _connectionCounts;

        private bool _disposed;

        /// <summary>
        /// Handler that queues outgoing commands and reports connection changes. StartComms
        /// replaces it with a fresh one on every call, so nothing should hold on to an old
        /// instance.
        /// </summary>
        private MsgHandlerDirector _msgHandler;

        // Internal variables, to hold user settings.
        private string _ipAddress;
        private ushort _port;
        /// <summary>
        /// Poll interval setting, multiplied by 60000 when StartComms hands it to the message
        /// handler.
        /// </summary>
        private ushort _pollTime;

        /// <summary>
        /// Last connection state reported. It is null until the first connect, so a disconnect that
        /// arrives before any connect raises no feedback.
        /// </summary>
        private bool? _connected;
        /// <summary>
        /// Selected model. Its integer value indexes every per-model table below.
        /// </summary>
        private DirectorModels _model;

        /// <summary>
        /// Analog zone counts, indexed by the DirectorModels value. Entry 0 is a filler because the
        /// enum starts at 1, so M4800 (2) reads 4 analog zones.
        /// </summary>
        private static readonly ushort[] ANALOG_ZONES = { 0, 8, 4, 8, 4, 4, 8 };
        /// <summary>
        /// Digital zone counts per model, with the same indexing. Only models 2, 3, 5 and 6 have
        /// any, two each.
        /// </summary>
        private static readonly ushort[] DIGITAL_ZONES = { 0, 0, 2, 2, 0, 2, 2 };
        /// <summary>
        /// Zone group counts per model, with the same indexing. For D4600 (1) this gives 8 groups.
        /// </summary>
        private static readonly ushort[] ZONE_GROUPS = { 0, 8, 4, 4, 8, 4, 4 };
        /// <summary>
        /// Input counts by model (row) and input type (column). The column is the ConnectionID type
        /// shifted right by 5, as in validSourceForModel and Init. Row 5 (M4800D) allows 4, 4, 0
        /// and 16 inputs across the four columns.
        /// </summary>
        private static readonly ushort[,] MAX_INPUTS = {
                                                    { 0, 0, 0, 0 },
                                                    { 0, 0, 3, 0 },
                                                    { 4, 4, 0, 0 },
                                                    { 8, 2, 0, 0 },
                                                    { 0, 0, 3, 0 },
                                                    { 4, 4, 0, 16 },
                                                    { 8, 2, 0, 16 }
                                                };
        /// <summary>
        /// Total zones per model, always the analog count plus the digital count from the tables
        /// above; groups are not included. For example, M6400 gives 8 + 2 = 10.
        /// </summary>
        private static readonly ushort[] MAX_ZONES = { 0, 8, 6, 10, 4, 6, 10 };

        /// <summary>
        /// Fires once device volume replies stop arriving and publishes the held targets to
        /// feedback.
        /// </summary>
        private AsyncTimer _targetVolumeTimer;
        /// <summary>
        /// Runs while the user is adjusting volume; when it fires, the throttle window closes.
        /// </summary>
        private AsyncTimer _throttleVolumeTimer;
        private AsyncTimer _targetBassTimer;
        private AsyncTimer _throttleBassTimer;
        private AsyncTimer _targetTrebleTimer;
        private AsyncTimer _throttleTrebleTimer;
        /// <summary>
        /// Publishes held lipsync targets when it fires, in the same way as the other target
        /// timers.
        /// </summary>
        private AsyncTimer _targetLipsyncTimer;

        /// <summary>
        /// True from a user volume set until the throttle timer fires. While it is true, volume
        /// replies from the device are parked in _zoneTargetVolume instead of reaching feedback.
        /// </summary>
        private bool _throttleVolume = false;
        private bool _throttleBass = false;
        private bool _throttleTreble = false;

        /// <summary>
        /// Full output IDs of the analog zones in zone order, created by Init from the model's
        /// count.
        /// </summary>
        private ushort[] _analogZones;
        /// <summary>
        /// Full output IDs of the digital zones. They follow the analog zones in the unified index.
        /// </summary>
        private ushort[] _digitalZones;
        /// <summary>
        /// Output IDs of the zone groups. They come after the analog and digital zones in the
        /// unified index.
        /// </summary>
        private ushort[] _groups;
        /// <summary>
        /// All per-zone caches are indexed by OutputToIndex: analog zones first, then digital, then
        /// groups. Sixteen slots cover the largest layout, D4600 with 8 analog + 0 digital + 8
        /// groups.
        /// </summary>
        private int[] _zoneVolume = new int[16];
        /// <summary>
        /// Latest volume the device reported during a throttle window, per zone index.
        /// _onTargetVolumeTimer publishes these values.
        /// </summary>
        private int[] _zoneTargetVolume = Enumerable.Repeat(-1, 16).ToArray(); // -1: no target held
        private int[] _zoneBass = new int[16];
        private int[] _zoneTargetBass = Enumerable.Repeat(-1, 16).ToArray(); // -1: no target held
        private int[] _zoneTreble = new int[16];
        private int[] _zoneTargetTreble = Enumerable.Repeat(-1, 16).ToArray(); // -1: no target held
        /// <summary>
        /// Current lipsync per zone index. ZoneSetLipsyncStep steps from this value.
        /// </summary>
        private int[] _zoneLipsync = new int[16];
        private int[] _zoneTargetLipsync = Enumerable.Repeat(-1, 16).ToArray(); // -1: no target held
        /// <summary>
        /// Last mute state per zone index. ZoneMuteToggle reads it to choose the opposite state.
        /// </summary>
        private int[] _zoneMute = new int[16];
        /// <summary>
        /// Group value the device reported for each zone (0 for none, else the group number). The
        /// updateGroup*Fb methods compare it with a group ID's number to find member zones, and
        /// SetGroup compares it with the requested group.
        /// </summary>
        private int[] _zoneGroup = new int[16];

        #endregion

        /// <summary>
        /// Shared logger tagged with this class's full name.
        /// </summary>
        protected static readonly Janus.Debug.Debug DBG = new Janus.Debug.Debug(typeof(SwitcherDirector).FullName);

        #region Signal Delegates

        /// <summary>
        /// Receives 1 on connect and 0 on disconnect from SendConnStatus.
        /// </summary>
        public DeviceFeedbackDelegate ConnectedDelegate { get; set; }
        /// <summary>
        /// Receives the matching CONNECTED or DISCONNECTED text, sent right after the number.
        /// </summary>
        public DeviceStringFeedbackDelegate ConnectionStatusTextDelegate { get; set; }

        /// <summary>
        /// Receives the temperature number parsed by ParseSystemInfo. The word that follows it in
        /// the report goes to TemperatureStatusDelegate.
        /// </summary>
        public DeviceFeedbackDelegate TemperatureDelegate { get; set; }
        public DeviceStringFeedbackDelegate TemperatureStatusDelegate { get; set; }
        /// <summary>
        /// Receives the voltage number parsed by ParseSystemInfo, with its trailing word going to
        /// VoltageStatusDelegate.
        /// </summary>
        public DeviceFeedbackDelegate VoltageDelegate { get; set; }
        public DeviceStringFeedbackDelegate VoltageStatusDelegate { get; set; }

        /// <summary>
        /// Output delegates take a full zone or group ID and a value. Short feedback is only ever
        /// sent for analog zones.
        /// </summary>
        public OutputFeedbackDelegate ZoneShortDelegate { get; set; }
        public OutputFeedbackDelegate ZonePowerDelegate { get; set; }
        public OutputFeedbackDelegate ZoneMuteDelegate { get; set; }
        /// <summary>
        /// Volume feedback is on the 0..100 scale. Group sets report the group and then every
        /// cached member zone.
        /// </summary>
        public OutputFeedbackDelegate ZoneVolumeDelegate { get; set; }
        /// <summary>
        /// Bass and treble feedback use the 0..20 scale, which is the device level plus 10.
        /// </summary>
        public OutputFeedbackDelegate ZoneBassDelegate { get; set; }
        public OutputFeedbackDelegate ZoneTrebleDelegate { get; set; }
        public OutputFeedbackDelegate ZoneInputDelegate { get; set; }
        public OutputFeedbackDelegate ZoneLoudnessDelegate { get; set; }
        public OutputFeedbackDelegate ZoneLipsyncDelegate { get; set; }
        public OutputFeedbackDelegate ZoneEQDelegate { get; set; }
        public OutputFeedbackDelegate ZoneGroupDelegate { get; set; }
        #endregion

        #region IDanteSwitcher implementation

        public DanteDevice DanteInfo
        {
            get { return _danteInfo; }
            set
            {
                // Copies the fields into a new object, so later changes to the caller's instance
                // do not reach this class.
                _danteInfo = new DanteDevice { ipAddress = value.ipAddress, port = value.port, id = value.id, model = value.model };
                // Initialisation of Dante mode should be done in Init(), because without the device id I can't calculate OIDs.
                // But just in case, set it here. This will only change the model for Dante Directors.
                if (value.model == DanteModel.M4800D) _model = DirectorModels.M4800D;
                else if (value.model == DanteModel.M6800D) _model = DirectorModels.M6800D;
                else
                {
                    // For any other model the copy is still stored, but _model keeps its current
                    // value.
                    DBG.e("Attempt to initialise Director with invalid model: " + value.model);
                }
            }
        }

        public DeviceConnections ConnectionCounts
        {
            get { return _connectionCounts; }
        }

        public int MaxZones
        {
            get
            {
                try
                {
                    // Reads the total for the current model. An enum value outside the table
                    // raises an index error, which is caught below.
                    return MAX_ZONES[(int)_model];
                }
                catch
                {
                    DBG.e(string.Format("Invalid model {0}, in MAX_ZONE", _model));
                    // Returning zero tells callers that no zone is available for an unknown model.
                    return 0;
                }
            }
        }

        public ushort[] AnalogZones 
        {
            // Created by Init; null before Init has run.
            get { return _analogZones; }
        }

        public ushort[] DigitalZones 
        {
            get { return _digitalZones; }
        }

        public ushort[] Groups
        {
            get { return _groups; }
        }

        public void Dispose()
        {
            // Releases the handler and timers, then tells the runtime not to finalize this object.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        protected virtual void Dispose(bool disposing)
        {
            // Guarded by _disposed, so a second call does nothing.
            if (!_disposed)
            {
                // Dispose managed resources.
                if (_msgHandler != null)
                {
                    // Unsubscribes before closing, so the close cannot raise a connection change
                    // back into this object.
                    _msgHandler.onConnectStateChanged -= new MessageHandlerBase.ConnectStateChangedEventHandler(ConnectionStateChanged);

                    _msgHandler.CloseComms();
                    _msgHandler.Dispose();
                }
                // Each timer is disposed separately. The null checks cover a failed construction
                // part way through.
                if (_targetVolumeTimer != null) _targetVolumeTimer.Dispose();
                if (_throttleVolumeTimer != null) _throttleVolumeTimer.Dispose();
                if (_targetBassTimer != null) _targetBassTimer.Dispose();
                if (_throttleBassTimer != null) _throttleBassTimer.Dispose();
                if (_targetTrebleTimer != null) _targetTrebleTimer.Dispose();
                if (_throttleTrebleTimer != null) _throttleTrebleTimer.Dispose();
                if (_targetLipsyncTimer != null) _targetLipsyncTimer.Dispose();

                _disposed = true;
            }
        }

        /// <summary>
        /// Creates a handler and all seven timers so every field is usable before StartComms. The
        /// handler made here has no connection listener; StartComms replaces it.
        /// </summary>
        public SwitcherDirector()
        {
            _msgHandler = new MsgHandlerDirector(this);

            _targetVolumeTimer = new AsyncTimer("targetVolumeTimer");
            _throttleVolumeTimer = new AsyncTimer("throttleVolumeTimer");
            _targetBassTimer = new AsyncTimer("targertBassTimer");
            _throttleBassTimer = new AsyncTimer("throttleBassTimer");
            _targetTrebleTimer = new AsyncTimer("targertTrebleTimer");
            _throttleTrebleTimer = new AsyncTimer("throttleTrebleTimer");
            _targetLipsyncTimer = new AsyncTimer("targetLipsyncTimer");
            // Binds each timer to its callback. StartComms repeats these same assignments.
            _targetVolumeTimer.Callback = _onTargetVolumeTimer;
            _throttleVolumeTimer.Callback = _onThrottleVolumeTimer;
            _targetBassTimer.Callback = _onTargetBassTimer;
            _throttleBassTimer.Callback = _onThrottleBassTimer;
            _targetTrebleTimer.Callback = _onTargetTrebleTimer;
            _throttleTrebleTimer.Callback = _onThrottleTrebleTimer;
            _targetLipsyncTimer.Callback = _onTargetLipsyncTimer;
        }

        #region Helper Functions

        public ushort stepValue(bool up, int current, int max, int min, int increment)
        {
            int newValue;

            // Moves current one increment toward max or min and clamps at the bound. Volume 99 up
            // by 2 with max 100 gives 100, and 1 down by 2 with min 0 gives 0. The result is cast
            // to ushort, so bounds must lie within 0..65535.
            if (up)
            {
                if (current + increment <= max)
                    newValue = current + increment;
                else
                    newValue = max;
            }
            else
            {
                if (current - increment >= min)
                    newValue = current - increment;
                else
                    newValue = min;
            }

            return (ushort)newValue;
        }

        public bool valueCheck(ushort value, ushort max, ushort min)
        {
            // Inclusive range test: true when min <= value <= max, so both 0 and 100 pass for
            // volume.
            return !((value > max) || (value < min));
        }

        private bool validSourceForModel(ushort source)
        {
            // Accepts a source only if the ID is well formed and local (device 0 or this unit's
            // own Dante ID) or a Dante receiver type. Its index must also be below the model's
            // input count for its type column.
            if (!ConnectionID.IsValidID(source)) { return false; }
            byte sourceDeviceID = ConnectionID.DanteDeviceFromID(source);
            ushort type = ConnectionID.IDType(source);
            ushort sourceIdx = ConnectionID.IndexFromID(source);
            // The column is type >> 5. A model with 0 in that column rejects every source of that
            // type, because no index is below 0.
            ushort maxInputs = MAX_INPUTS[(int)_model, type >> 5];

            // Check if source is this device. If so, pretend it's not remote.
            if (sourceDeviceID != 0 && DanteInfo != null && sourceDeviceID == DanteInfo.id)
            {
                // Rewriting this unit's own Dante ID to 0 lets its own sources pass the locality
                // test below.
                sourceDeviceID = 0;
            }
            // For example, on an M4800 (row 2, with 4 in the analog column), a local analog source
            // with index 3 passes and index 4 fails.
            return ((sourceDeviceID == 0 || type == ConnectionID.TYPE_DANTE) && sourceIdx < maxInputs);
        }

        private bool validZoneForModel(ushort zone)
        {
            // Checks the zone's index against the array for its type. Any other type, including an
            // unrecognised ID, is rejected, and the device part of the ID is not checked here.
            switch (ConnectionID.IDType(zone))
            {
                case ConnectionID.TYPE_ANALOG:
                    return (ConnectionID.IndexFromID(zone) < _analogZones.Length);
                case ConnectionID.TYPE_DIGITAL:
                    return (ConnectionID.IndexFromID(zone) < _digitalZones.Length);
                case ConnectionID.TYPE_GROUP:
                    return (ConnectionID.IndexFromID(zone) < _groups.Length);
                default:
                    return false;
            }
        }

        // Convert ID to unique index among all zones, which is used by our local arrays.
        public int OutputToIndex(ushort zone)
        {
            // Packs the three kinds into one range: analog indices as they are, digital after all
            // analog, groups after both. On an M4800 (4 analog, 2 digital), digital index 1 maps
            // to 5 and group index 2 maps to 8. Other types give -1, which must not be used to
            // index the caches.
            switch (ConnectionID.IDType(zone))
            {
                case ConnectionID.TYPE_ANALOG:
                    return ConnectionID.IndexFromID(zone);
                case ConnectionID.TYPE_DIGITAL:
                    return _analogZones.Length + ConnectionID.IndexFromID(zone);
                case ConnectionID.TYPE_GROUP:
                    return _analogZones.Length + _digitalZones.Length + ConnectionID.IndexFromID(zone);
                default:
                    return -1;
            }
        }

        // Convert unique index to full output ID.
        public ushort IndexToOutput(int index)
        {
            // Inverse of OutputToIndex, subtracting each section's length in turn. On an M4800,
            // index 8 becomes 8 - 4 = 4, which is past the digital zones, then 4 - 2 = 2 gives
            // _groups[2]. Indices past all sections return 0, and processCsvLine skips those.
            if (index < _analogZones.Length)
            {
                return _analogZones[index];
            }
            index -= _analogZones.Length;
            if (index < _digitalZones.Length)
            {
                return _digitalZones[index];
            }
            index -= _digitalZones.Length;
            if (index < _groups.Length)
            {
                return _groups[index];
            }
            // Invalid index
            return 0;
        }

        #region Console Commands
        public void ConsoleCommand(SimplSharpString cmd)
        {
            // Splits the console text on spaces. A first word that contains "debug" in any case
            // passes all words to the shared Debug console handler; other commands are ignored.
            String[] param = cmd.ToString().Split(' ');

            // Jump in and out of debug upon request
            if (param[0].ToLower().Contains("debug"))
            {
                Janus.Debug.Debug.ConsoleCommand(param);
                DBG.d("Debugging has been enabled");
            }
        }
        #endregion

        #endregion

        #region Send Methods

        public void MessageSendHeartbeat()
        {
            DBG.i("MessageSendHeartbeat");
            // Queues a system status poll, a mute poll and a short poll, then a loudness and a
            // lipsync query for each analog zone. The tags are what OnCompleteMessageReceived uses
            // to route replies that don't match its zone pattern.
            sendToQueue("SYSTEMstat?", "POLL_SYSTEM");

            //force refresh of mute status
            sendToQueue("MUTE?", "POLL_MUTE");

            //force refresh of shorted outputs
            sendToQueue("SHORT?", "POLL_SHORT");

            // Update all local zone loudness & lipsync settings
            for (int i = 1; i <= AnalogZones.Length; i++)
            {
                ushort zoneID = AnalogZones[i - 1];
                // Commands number zones from 1 while the array is 0-based, so AnalogZones[0] is
                // queried as Z1. The tag carries the full output ID so the reply can be tied back
                // to that zone.
                sendToQueue("Z" + i + "loudness?", "LOUDNESS_" + zoneID);
                sendToQueue("Z" + i + "lipsync?", "LIPSYNC_" + zoneID);
            }
        }

        #endregion

        #region Setup Methods

        public void StartComms()
        {
            // Needs Init first for the address, port, poll time and zone arrays. An invalid IPv4
            // string stops here before any socket or handler is touched.
            if (Utils.IP.validateIPv4Address(_ipAddress) == false)
            {
                DBG.e("CreateTCPConnection, Bad address passed as argument - " + _ipAddress);
                return;
            }
            CrestronConsole.PrintLine("CreateTCPConnection,  " + _ipAddress + " port = " + _port);

            // Each call builds a new client, so StartComms can be called again to reconnect with
            // the current settings.
            var sockClient = new TCPSocketClient();
            sockClient.Initialise(_ipAddress, _port, Socket.DEFAULT_BUFFERSIZE);


            // Apparently old connection can be concurrently reset, and so be prevented from disposing.
            if (_msgHandler != null)
            {
                // Unsubscribed first, so the old handler cannot report connection changes after it
                // has been replaced.
                _msgHandler.onConnectStateChanged -= new MessageHandlerBase.ConnectStateChangedEventHandler(ConnectionStateChanged);
                _msgHandler.Dispose();
            }

            _msgHandler = new MsgHandlerDirector(this);
            _msgHandler.onConnectStateChanged += new MessageHandlerBase.ConnectStateChangedEventHandler(ConnectionStateChanged);
            // A setting of 2, for example, is passed on as 120000.
            _msgHandler.PollTime = (_pollTime * 60000);

            // The new handler is given its socket before OpenComms is called.
            _msgHandler.Initialize(sockClient);
            _msgHandler.OpenComms();

            // Rebinds every timer to the same callback the constructor set.
            _targetVolumeTimer.Callback = _onTargetVolumeTimer;
            _throttleVolumeTimer.Callback = _onThrottleVolumeTimer;
            _targetBassTimer.Callback = _onTargetBassTimer;
            _throttleBassTimer.Callback = _onThrottleBassTimer;
            _targetTrebleTimer.Callback = _onTargetTrebleTimer;
            _throttleTrebleTimer.Callback = _onThrottleTrebleTimer;
            _targetLipsyncTimer.Callback = _onTargetLipsyncTimer;

            // Update zone power states
            MessageSendHeartbeat();
        }

        public void Init(string ipAddress, ushort port, ushort pollTime, ushort deviceModel, ushort danteID)
        {
            // Just ignore the upper 8 bits. Device ID must be between 0 and 255.
            byte newDante = (byte)danteID;

            _ipAddress = ipAddress;
            _port = port;
            _pollTime = pollTime;
            // Values 1..6 are accepted. Anything else, including 0, falls back to M4800 with an
            // error logged.
            if (Enum.IsDefined(typeof(DirectorModels), (int)deviceModel))
            {
                _model = (DirectorModels)deviceModel;
            }
            else
            {
                DBG.e("SwitcherDirector: invalid model number: " + deviceModel);
                _model = DirectorModels.M4800;
            }

            // Array sizes come from the model tables; M6800D (6), for example, gets 8 analog
            // zones, 2 digital zones and 4 groups.
            _analogZones = new ushort[ANALOG_ZONES[(int)_model]];
            _digitalZones = new ushort[DIGITAL_ZONES[(int)_model]];
            _groups = new ushort[ZONE_GROUPS[(int)_model]];

            for (ushort i = 0; i < _analogZones.Length; ++i)
            {
                // Each entry is a full output ID built from the Dante ID byte, the type and the
                // 0-based index. These are the IDs that validation, polling and feedback use.
                _analogZones[i] = ConnectionID.ConstructOutputID(newDante, true, ConnectionID.TYPE_ANALOG, i);
            }
            for (ushort i = 0; i < _digitalZones.Length; ++i)
            {
                _digitalZones[i] = ConnectionID.ConstructOutputID(newDante, true, ConnectionID.TYPE_DIGITAL, i);
            }
            for (ushort i = 0; i < _groups.Length; ++i)
            {
                _groups[i] = ConnectionID.ConstructOutputID(newDante, true, ConnectionID.TYPE_GROUP, i);
            }

            // Input counts come from the model's MAX_INPUTS row, and output counts from the arrays
            // just built.
            _connectionCounts = new DeviceConnections
            {
                AnalogInputs = MAX_INPUTS[(int)_model, ConnectionID.TYPE_ANALOG >> 5],
                DigitalInputs = MAX_INPUTS[(int)_model, ConnectionID.TYPE_DIGITAL >> 5],
                NonACDanteInputs = MAX_INPUTS[(int)_model, ConnectionID.TYPE_DANTE >> 5],
                AnalogOutputs = _analogZones.Length,
                DigitalOutputs = _digitalZones.Length,
                Groups = _groups.Length
            };

            // A Dante ID of zero means Dante mode is not set up, and _danteInfo keeps whatever it
            // already held.
            if (danteID != 0)
            {
                // Assume we're in Dante mode
                if (_model == DirectorModels.M4800D || _model == DirectorModels.M6800D)
                {
                    // Only M4800D and M6800D get a Dante identity. Its address and port repeat the
                    // TCP settings.
                    _danteInfo = new DanteDevice
                    {
                        id = newDante,
                        ipAddress = ipAddress,
                        port = port,
                        model = _model == DirectorModels.M4800D ? DanteModel.M4800D : DanteModel.M6800D
                    };
                }
            }
        }

        private void sendToQueue(string cmd, string tag)
        {
            // Appends a carriage return and queues the command with its tag on the current
            // handler. Tags such as POLL_MUTE or LOUDNESS_ plus an output ID are what the reply
            // routing compares against.
            DBG.d("sendtoQueue " + cmd);
            _msgHandler.AddMessage(new MessageItem(cmd + "\r", tag, 10000, 3));
        }

        #endregion

        #region Message Receipt and Feedback

        private void ConnectionStateChanged(int newState, int oldState)
        {
            // A newState of OPERATIONAL counts as connected and any other value as disconnected.
            // Feedback goes out only when _connected actually changes, so repeated events of the
            // same kind are dropped.
            if (newState == MessageHandlerBase.OPERATIONAL)
            {
                DBG.d("CONNECTED");
                if (_connected != true)
                {
                    _connected = true;
                    SendConnStatus("CONNECTED", 1);
                }
            }
            else
            {
                DBG.d("DISCONNECTED");
                if (_connected == true)
                {
                    _connected = false;
                    SendConnStatus("DISCONNECTED", 0);
                }
            }
        }

        internal void OnCompleteMessageReceived(string data, string tag)
        {
            // Handles one reply. Text matching the zone pattern is dispatched by its command word;
            // anything else is routed by the tag of the message it answers.
            DBG.d("OnCompleteMessageReceived :: " + data);

            // Captures the kind (Z, GRP or DXO), one zone character, a lowercase command, an
            // optional parameter of capitals, digits or minus, and an optional lowercase suffix.
            // For example, Z3vol45 gives Z, 3, vol, 45 and Z2bass-4 gives Z, 2, bass, -4.
            Regex rx_CMD = new Regex(@"(Z|GRP|DXO)([0-9ab])([a-z]+)([A-Z0-9-]+)?([a-z])?");
            Match match = rx_CMD.Match(data);

            // On match, parse the response

            if (match.Success)
            {
                string type = match.Groups[1].Value;
                ushort zone = 0;

                string cmd = match.Groups[3].Value;
                string param = "";
                if (match.Groups[4].Value != "")
                {
                    param = match.Groups[4].Value;
                    DBG.v("Param :: " + param);
                    // The suffix letter is appended to the parameter, so it reaches updateSwitch
                    // as part of the source name.
                    if (match.Groups[5].Value != "")
                    {
                        param += match.Groups[5].Value;
                    }
                }

                // 0xFFFF marks a missing or non-numeric parameter. The branches that need a number
                // skip the reply when they see it.
                int paramNumeric;
                try
                {
                    paramNumeric = int.Parse(param);
                }
                catch (Exception)
                {
                    paramNumeric = 0xFFFF;
                }

                // The kind plus zone character, such as Z3, is looked up with this unit's Dante ID
                // (0 when there is none) to give a full output ID.
                string str = type + match.Groups[2].Value;
                int local_dante_id;
                if (DanteInfo != null)
                {
                    local_dante_id = DanteInfo.id;
                }
                else
                {
                    local_dante_id = 0;
                }
                zone = ConnectionID.NameToOutputID(str, (byte)local_dante_id);

                DBG.v("RX CMD :: type : " + type + " Zone : " + zone + " Cmd : " + cmd);

                // An ID of 0 means the name did not resolve to an output, so the reply is dropped.
                if (zone == 0)
                {
                    return;
                }

                switch (cmd)
                {
                    case "on":
                        updatePower(zone, 1);
                        break;
                    case "off":
                        updatePower(zone, 0);
                        break;
                    case "mute":
                        updateMute(zone, 1);
                        break;
                    case "unmute":
                        updateMute(zone, 0);
                        break;
                    // Goes through updateVolume, which holds the value back while the user is
                    // mid-adjustment.
                    case "vol":
                        if (paramNumeric != 0xFFFF)
                        {
                            updateVolume(zone, (ushort)paramNumeric);
                        }
                        break;
                    case "loudness":
                        // Numeric loudness in a live reply goes straight to feedback, with no
                        // cache and no throttle.
                        if ((paramNumeric != 0xFFFF) && (ZoneLoudnessDelegate != null))
                        {
                            ZoneLoudnessDelegate(zone, (ushort)paramNumeric);
                        }
                        break;
                    // The raw parameter text is the source name, and updateSwitch resolves it.
                    case "source":
                        updateSwitch(zone, param);
                        break;
                    case "grp":
                        // The numeric group value is cached by updateGroup and later read when
                        // group levels are fanned out.
                        if (paramNumeric != 0xFFFF)
                        {
                            updateGroup(zone, (ushort)paramNumeric);
                        }
                        break;
                    // Device levels run from -10 to +10. Adding 10 moves them onto the 0..20
                    // feedback scale, so -4 becomes 6.
                    case "bass":
                        if (paramNumeric != 0xFFFF)
                        {
                            updateBass(zone, (ushort)(paramNumeric + Bass.OFFSET));
                        }
                        break;
                    case "treble":
                        // Same -10..+10 to 0..20 shift as bass.
                        if (paramNumeric != 0xFFFF)
                        {
                            updateTreble(zone, (ushort)(paramNumeric + Treble.OFFSET));
                        }
                        break;
                    // The lipsync value follows the command word, as in Z1lipsync13.
                    case "lipsync":
                        _processLipsync(data, "LIPSYNC_" + zone);
                        break;
                    // Any other command word is only logged when it matches the zone pattern.
                    default:
                        DBG.v("RX CMD : Not Processed : " + cmd);
                        DBG.v("RX String : Not Processed : " + data);
                        break;
                }
            }
            else
            {
                //mute response
                if (tag == "POLL_MUTE")
                {
                    // Unmatched replies are treated as answers to polls, with the tag saying which
                    // poll. Loudness and lipsync tags carry an output ID after the underscore.
                    _processPollMute(data);
                }
                else if (tag == "POLL_SHORT")
                {
                    _processPollShort(data);
                }
                else if (tag.Contains("LOUDNESS"))
                {
                    _processLoudness(data, tag);
                }
                else if (tag.Contains("LIPSYNC"))
                {
                    _processLipsync(data, tag);
                }
            }
        }

        private void _processPollMute(string data)
        {
            DBG.d("Mute Poll Found");
            char[] delimiterChars = { ' ' };

            // The reply holds space-separated values, one per zone, analog zones first and then
            // digital. On an M4800, 0 1 0 0 1 0 mutes zone 2 and the first digital zone. A short
            // reply stops early, extra values are ignored, and each value must parse as a ushort.
            string[] strValues = data.Trim().Split(delimiterChars);
            int i = 0;
            for (int j = 0; (j < _analogZones.Length) && i < strValues.Length; j++)
                updateMute(_analogZones[j], ushort.Parse(strValues[i++]));
            for (int j = 0; (j < _digitalZones.Length) && i < strValues.Length; j++)
                updateMute(_digitalZones[j], ushort.Parse(strValues[i++]));
        }

        private void _processPollShort(string data)
        {
            DBG.d("ProcessShortQuery " + data);
            char[] delimiterChars = { ' ' };

            // Same layout but for analog zones only. Each value is passed through unchanged, with
            // no cache.
            string[] strValues = data.Trim().Split(delimiterChars);

            for (int i = 0; i < AnalogZones.Length && i < strValues.Length; i++)
            {
                ushort shortFb = ushort.Parse(strValues[i]);
                DBG.d("update zone " + i + " shortFb " + shortFb);
                if (ZoneShortDelegate != null)
                    ZoneShortDelegate(AnalogZones[i], shortFb);
            }
        }

        private void _processLoudness(string data, string tag)
        {
            // What is left of the tag is the full output ID that MessageSendHeartbeat put there.
            tag = tag.Replace("LOUDNESS_", "");
            //parse tag for output, set Value based on tag.Contains On/Off/Else
            ushort loudnessID = ushort.Parse(tag);
            // Any reply containing "off", in any case, gives 0; every other reply gives 1.
            ushort loudnessValue = (ushort)((data.ToLower().Contains("off")) ? 0 : 1);

            DBG.d("LOUDNESS RX [" + loudnessID + "] :: " + data + " = " + loudnessValue);

            if (ZoneLoudnessDelegate != null)
            {
                ZoneLoudnessDelegate(loudnessID, loudnessValue);
            }
        }

        private void _processLipsync(string data, string tag)
        {
            tag = tag.Replace("LIPSYNC_", "");

            // The output ID comes from the tag. The value is the first run of digits after
            // "lipsync" in the reply; a reply without that text changes nothing.
            ushort lipsyncID = ushort.Parse(tag);

            //"Z1lipsync13\r"
            Regex rx = new Regex(@"lipsync(\d+)", RegexOptions.Singleline);
            Match match = rx.Match(data);

            DBG.d("LIPSYNC RX [" + lipsyncID + "] :: " + data);

            if (match.Success)
            {
                DBG.v("match :: " + match.Groups[1].Value);

                ushort lipsyncValue = ushort.Parse(match.Groups[1].Value);
                DBG.v("Lipsync :: " + lipsyncID + " " + lipsyncValue);
                // Cached so that ZoneSetLipsyncStep steps from the device's own value.
                _zoneLipsync[OutputToIndex(lipsyncID)] = lipsyncValue;

                if (ZoneLipsyncDelegate != null)
                {
                    ZoneLipsyncDelegate(lipsyncID, lipsyncValue);
                }
            }
        }

        #region Connection Status

        void SendConnStatus(SimplSharpString connStatus, ushort connState)
        {
            // Sends the numeric state, then the text, each only if a delegate is attached.
            if (ConnectedDelegate != null)
            {
                ConnectedDelegate ( connState );
            }
            if (ConnectionStatusTextDelegate != null)
            {
                ConnectionStatusTextDelegate ( connStatus );
            }
        }

        #endregion

        #region Temp & Sig Sense

        public void ParseSystemInfo(String info)
        {
            // Global Temp
            string tempRegExp = @"GLOBAL TEMP: (\d+) F & (\w+)";
            // Temperature and voltage are searched for independently, and either may be missing.
            // The digits are sent as a number and the word after & as text.
            Regex rx = new Regex(tempRegExp, RegexOptions.Singleline);
            Match match = rx.Match(info);

            if (match.Success)
            {
                DBG.v("match :: " + match.Groups[1].Value);
                DBG.v("match :: " + match.Groups[2].Value);

                if (TemperatureDelegate != null)
                    TemperatureDelegate(ushort.Parse(match.Groups[1].Value));
                if (TemperatureStatusDelegate != null)
                    TemperatureStatusDelegate(match.Groups[2].Value);
            }

            // Global Voltage
            string voltageRegExp = @"GLOBAL VOLTAGE: (\d+)(?:\.\d+)? & (\w+)"; // a fraction is dropped
            // Same search shape for voltage, reusing rx and match.
            rx = new Regex(voltageRegExp, RegexOptions.Singleline);
            match = rx.Match(info);

            if (match.Success)
            {
                DBG.v("match :: " + match.Groups[1].Value);
                DBG.v("match :: " + match.Groups[2].Value);

                if (VoltageDelegate != null)
                    VoltageDelegate(ushort.Parse(match.Groups[1].Value));
                if (VoltageStatusDelegate != null)
                    VoltageStatusDelegate(match.Groups[2].Value);
            }
        }

        public void ParseSystemStat(string csv)
        {
            const string lineBreakStr = "\r\n";

            ushort lineNo = 0;
            // The added terminator makes the last line count even when the input lacks one.
            string theRest = csv + lineBreakStr;
            DBG.v("parseSystemStat :: " + csv.IndexOf(lineBreakStr));
            //simple split?
            while (theRest.IndexOf(lineBreakStr) != -1)
            {
                string s = theRest.Substring(0, theRest.IndexOf(lineBreakStr));
                // Removes the line and its two-character separator. An empty line between two
                // separators is still passed on and numbered.
                theRest = theRest.Remove(0, s.Length + 2);
                // Lines are numbered from 0 in the order they appear, and processCsvLine relies on
                // that numbering.
                processCsvLine(lineNo++, s);
            }
        }

        internal void processCsvLine(ushort lineNo, string line)
        {
            ushort element = 0;
            string mySeparatorChar = @",";

            if (lineNo != 0)
            {
                ushort zone = IndexToOutput(lineNo - 1);
                // Groups and indices past all zones are skipped.
                if ((zone > 0) && !ConnectionID.IsGroupID(zone))
                {
                    string theRest;
                    // Fields are numbered from 1 to match CsvMap. Only fields followed by a comma
                    // are handed on, so text after the last comma is not processed.
                    while (line.IndexOf(mySeparatorChar) != -1)
                    {
                        element++;
                        theRest = line.Substring(0, line.IndexOf(mySeparatorChar));
                        line = line.Remove(0, theRest.Length + 1);
                        DBG.v("csv line value [" + element + "] :: " + theRest);
                        updateFromCsv(zone, element, theRest);
                    }
                }
            }
        }

        private void updateFromCsv(ushort zone, ushort element, string value)
        {
            int tempValue;

            // Applies one field by its column number. Columns not listed here, such as name,
            // number and EQ, are ignored.
            switch (element)
            {
                case CsvMap.POWER_STATE:
                    // Counts as on only if "on" appears after the first character, as in " on"; a
                    // value that starts with "on" gives 0.
                    updatePower(zone, (ushort)((value.IndexOf("on") > 0) ? 1 : 0));
                    break;
                case CsvMap.INPUT:
                    updateInputFromCsv(zone, value);
                    break;
                case CsvMap.VOLUME:
                    updateVolume(zone, ushort.Parse(value));
                    break;
                case CsvMap.BASS:
                    // Same -10..+10 to 0..20 shift as live replies.
                    tempValue = int.Parse(value) + Bass.OFFSET;
                    updateBass(zone, (ushort)tempValue);
                    break;
                case CsvMap.TREBLE:
                    tempValue = int.Parse(value) + Treble.OFFSET;
                    updateTreble(zone, (ushort)tempValue);
                    break;
                case CsvMap.GROUP:
                    updateGroup(zone, ushort.Parse(value));
                    break;
            }
        }

        internal void updateInputFromCsv(ushort zone, string value)
        {
            // Spaces are removed before the name lookup.
            string strippedSource = value.Replace(" ", "");

            //need to define separate case for Models D26/D28 where "MX" references Dante inputs. 
            if (_model == DirectorModels.D4600 || _model == DirectorModels.D2800) //kind of evil
            {
                // Only on D4600 and D2800 is MX rewritten to BX before the lookup; other models
                // pass the name unchanged.
                strippedSource = strippedSource.Replace("MX", "BX");
            }

            updateSwitch(zone, strippedSource);
        }

        #endregion

        #region Private Helper Methods

        internal void updateSwitch(ushort zone, string switchInfo)
        {
            // A zone of 0, or a name that resolves to 0, is logged and sends no feedback.
            ushort source = ConnectionID.NameToInputID(switchInfo);
            if (zone == 0 || source == 0)
            {
                DBG.e("Unexpected switch format, zone: " + zone + " source: " + switchInfo);
                return;
            }
            if (ZoneInputDelegate != null)
            {
                ZoneInputDelegate(zone, source);
            }
        }

        internal void updateGroup(ushort zone, ushort zoneInGroup)
        {
            // Feedback is sent for any mappable ID, and the value is cached at that ID's index.
            int index = OutputToIndex(zone);

            if (index >= 0)
            {
                if (ZoneGroupDelegate != null) { ZoneGroupDelegate(zone, zoneInGroup); }
                // Only update if we're a valid output
                _zoneGroup[index] = zoneInGroup;
            }
        }

        internal void updateVolume(ushort zone, ushort value)
        {
            DBG.i("updateVolume [" + zone + "] :: " + value);

            // Entry point for device-reported volume. Inside a throttle window the value becomes a
            // target and the target timer restarts, so feedback changes only when replies pause
            // long enough for it to fire. Otherwise feedback updates at once.
            if (_throttleVolume)
            {
                _zoneTargetVolume[OutputToIndex(zone)] = value;
                _restartTargetVolumeTimer();
            }
            else
            {
                updateVolumeFb(zone, value);
            }
        }

        internal void updateBass(ushort zone, ushort value)
        {
            DBG.i("updateBass [" + zone + "] :: " + value);

            // Same hold-or-publish logic as volume, with values already on the 0..20 scale.
            if (_throttleBass)
            {
                _zoneTargetBass[OutputToIndex(zone)] = value;
                _restartTargetBassTimer();
            }
            else
            {
                updateBassFb(zone, value);
            }
        }

        internal void updateTreble(ushort zone, ushort value)
        {
            DBG.i("updateTreble [" + zone + "] :: " + value);

            // Same hold-or-publish logic as volume, for treble.
            if (_throttleTreble)
            {
                _zoneTargetTreble[OutputToIndex(zone)] = value;
                _restartTargetTrebleTimer();
            }
            else
            {
                updateTrebleFb(zone, value);
            }
        }

        internal void updatePower(ushort zone, ushort state)
        {
            // Power is forwarded without caching.
            if (ZonePowerDelegate != null)
            {
                ZonePowerDelegate(zone, state);
            }
        }

        internal void updateMute(ushort zone, ushort state)
        {
            // Caches, then forwards. The zone must map to a valid index.
            _zoneMute[OutputToIndex(zone)] = state;
            if (ZoneMuteDelegate != null)
            {
                ZoneMuteDelegate(zone, state);
            }
        }

        // Used by processes that throttle volume feedback
        private void updateVolumeFb(ushort zone, ushort value)
        {
            // Writes the cache and reports. Direct replies, user sets and the target timer all end
            // here.
            _zoneVolume[OutputToIndex(zone)] = value;
            if (ZoneVolumeDelegate != null)
            {
                ZoneVolumeDelegate(zone, value);
            }
        }

        // Change volume and propagate to zones of this group
        private void updateGroupVolumeFb(ushort group, ushort value)
        {
            // Group feedback
            if (ZoneVolumeDelegate != null)
            {
                // Reports the group ID first. Then every analog zone whose cached group number is
                // that ID's gets the same value; digital zones are never included.
                ZoneVolumeDelegate(group, value);
            }
            for (ushort i = 0; i < _analogZones.Length; ++i)
            {
                if (_zoneGroup[i] == ConnectionID.IndexFromID(group) + 1)
                {
                    // Individual zone feedback
                    updateVolumeFb(_analogZones[i], value);
                }
            }
        }

        // Used by processes that throttle bass feedback
        private void updateBassFb(ushort zone, ushort value)
        {
            // Writes the bass cache on the 0..20 scale and reports.
            _zoneBass[OutputToIndex(zone)] = value;
            if (ZoneBassDelegate != null)
            {
                ZoneBassDelegate(zone, value);
            }
        }

        // Change value and propagate to zones of this group
        private void updateGroupBassFb(ushort group, ushort value)
        {
            // Group feedback
            if (ZoneBassDelegate != null)
            {
                // Reports the group, then fans the value out to analog member zones, as with
                // volume.
                ZoneBassDelegate(group, value);
            }
            for (ushort i = 0; i < _analogZones.Length; ++i)
            {
                if (_zoneGroup[i] == ConnectionID.IndexFromID(group) + 1)
                {
                    // Individual zone feedback
                    updateBassFb(_analogZones[i], value);
                }
            }
        }

        // Used by processes that throttle treble feedback
        private void updateTrebleFb(ushort zone, ushort value)
        {
            // Writes the treble cache on the 0..20 scale and reports.
            _zoneTreble[OutputToIndex(zone)] = value;
            if (ZoneTrebleDelegate != null)
            {
                ZoneTrebleDelegate(zone, value);
            }
        }

        // Change value and propagate to zones of this group
        private void updateGroupTrebleFb(ushort group, ushort value)
        {
            // Group feedback
            if (ZoneTrebleDelegate != null)
            {
                // Reports the group, then fans the value out to analog member zones, as with
                // volume.
                ZoneTrebleDelegate(group, value);
            }
            for (ushort i = 0; i < _analogZones.Length; ++i)
            {
                if (_zoneGroup[i] == ConnectionID.IndexFromID(group) + 1)
                {
                    // Individual zone feedback
                    updateTrebleFb(_analogZones[i], value);
                }
            }
        }

        // Used by processes that throttle lipsync feedback
        private void updateLipsyncFb(ushort zone, ushort value)
        {
            // Writes the lipsync cache and reports.
            _zoneLipsync[OutputToIndex(zone)] = value;
            if (ZoneLipsyncDelegate != null) { ZoneLipsyncDelegate(zone, value); }
        }

        #endregion

        #endregion

        #region Selector/Command Methods

        /*****************************************************************************
	        * Device (and all zones) power on
	        *****************************************************************************/
        public void DeviceOn()
        {
            DBG.d("DevicePowerOn()");
            // One command for the whole unit, with no local feedback.
            sendToQueue("power1", "POWER");
        }

        /*****************************************************************************
	        * Device (and all zones) power off
	        *****************************************************************************/
        public void DeviceOff()
        {
            DBG.d("DevicePowerOff()");
            // One command for the whole unit, with no local feedback.
            sendToQueue("power0", "POWER");
        }

        /*****************************************************************************
        * Device Zone Mute Toggle
        *****************************************************************************/
        public void ZoneMuteToggle(ushort zone)
        {
            // Flips the cached state: 0 gives 1 and any nonzero value gives 0.
            ushort muteOn = (ushort)((_zoneMute[OutputToIndex(zone)] == 0) ? 1 : 0);
            ZoneSetMute(zone, muteOn);
        }

        /*****************************************************************************
         * Device Zone Mute
         *
         * No need to use throttling

        *****************************************************************************/
        public void ZoneSetMute(ushort zone, ushort muteOn)
        {
            // Any nonzero muteOn mutes. The cache and feedback change right after queueing, before
            // the device answers.
            DBG.i("setMute - zone: " + zone + " state: " + muteOn);

            if (validZoneForModel(zone))
            {
                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + ((muteOn != 0) ? "mute" : "unmute"), "SET_MUTE" + zone);

                updateMute(zone, muteOn);
            }
            else
            {
                DBG.d("setMute - Zone Invalid for Model : " + zone);
            }
        }

        /*****************************************************************************
	        * Device Zone Power
            *
            * No need to use throttling
	        *****************************************************************************/
        public void ZoneSetPower(ushort zone, ushort powerOn)
        {
            // Any nonzero powerOn switches the zone on. Feedback is sent at once, with no cache.
            if (validZoneForModel(zone))
            {
                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + ((powerOn != 0) ? "on" : "off"), "POWER" + zone);
                if (ZonePowerDelegate != null)
                {
                    ZonePowerDelegate(zone, powerOn);
                }
            }
            else
            {
                DBG.d("setPower - Zone Invalid for Model : " + zone);
            }
        }

        /*****************************************************************************
	        * Device Zone Volume
         * 
         * Throttled:   - This function is throttled. Rx'ing the response to our
         *                command updates the feedback only once the throttle
         *                timer has expired.
	    *****************************************************************************/
        public void ZoneSetVolume(ushort zone, ushort value)
        {
            // Accepts 0..100. On success it queues an absolute setvol, updates feedback locally,
            // then opens or extends the throttle window so device echoes of in-between values do
            // not pull the feedback back.
            DBG.i("setVolume - zone: " + zone + " state: " + value);

            //validate zone
            if (!validZoneForModel(zone))
            {
                DBG.d("setVolume - Zone Invalid for Model : " + zone);
            }
            else if (valueCheck(value, Volume.MAX, Volume.MIN) == false)
            {
                DBG.d("setVolume Out Of Range - zone: " + zone + " state: " + value);
            }
            else
            {
                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + "setvol" + value, "SET_VOLUME" + zone);

                if (ConnectionID.IsGroupID(zone))
                {
                    // Setting a group also moves every analog zone cached as one of its members.
                    updateGroupVolumeFb(zone, value);
                }
                else
                {
                    updateVolumeFb(zone, value);
                }
                // Every accepted set restarts the throttle timer, so the window stays open until
                // the user stops adjusting.
                _restartThrottleVolumeTimer();
            }
        }

        /*****************************************************************************
	        * Device Zone Volume Step
         * 
         * Not throttled:
	        *****************************************************************************/
        public void ZoneSetVolumeStep(ushort zone, ushort state)
        {
            DBG.i("setVolumeStep - zone: " + zone + " state: " + state);

            // A state of 1 means up; any other value means down.
            bool incVolume = state == 1;

            //validate zone
            if (!validZoneForModel(zone))
            {
                DBG.d("setVolumeStep - Zone Invalid for Model : " + zone);
            }
            else if (ConnectionID.IDType(zone) == ConnectionID.TYPE_GROUP)
            {
                // Don't work out the new value, the Director does this itself.
                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + "vol" + (incVolume ? "+" : "-"), "GRP_VOLUME" + zone);
            }
            else
            {
                // Single zones compute the next value from the cache and go through ZoneSetVolume,
                // which range-checks and throttles. A cached 40 stepped up becomes 42.
                ZoneSetVolume(zone, stepValue(incVolume, _zoneVolume[OutputToIndex(zone)], Volume.MAX, Volume.MIN, Volume.INCREMENT));
            }
        }

        /*****************************************************************************
	        * Loudness
         * 
         * Not throttled:
	        *****************************************************************************/
        public void ZoneSetLoudness(ushort zone, ushort state)
        {
            // Sends state unchecked and leaves feedback to the device's reply.
            DBG.i("setLoudness - zone: " + zone + " state: " + state);

            //validate zone
            if (validZoneForModel(zone))
            {
                // No need to update CurrentZoneLoudness, we'll soon rx the loudness indicator
                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + "loudness" + state, "LOUDNESS" + zone);
            }
            else
            {
                DBG.d("setLoudness - Zone Invalid for Model : " + zone);
            }
        }

        /*****************************************************************************
	        * EQ
         * 
         * Not throttled.
	        *****************************************************************************/
        public void ZoneSetEQ(ushort zone, ushort state)
        {
            // Accepts 1..6 for single zones only, and sends feedback at once.
            DBG.i("setEQ - zone: " + zone + " state: " + state);

            //validate zone
            if (!validZoneForModel(zone))
            {
                DBG.d("setEQ - Zone Invalid for Model : " + zone);
            }
            else if (valueCheck(state, EQ.MAX, EQ.MIN) == false)
            {
                DBG.d("setEQ Out Of Range - zone: " + zone + " state: " + state);
            }
            else if (ConnectionID.IsGroupID(zone))
            {
                DBG.d("setEQ not valid for group");
            }
            else
            {
                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + "eq" + state, "SET_EQ" + zone);
                if (ZoneEQDelegate != null)
                {
                    ZoneEQDelegate(zone, state);
                }
            }
        }

        /*****************************************************************************
	        * Bass
         * 
         * Throttled
	        *****************************************************************************/
        public void ZoneSetBass(ushort zone, ushort state)
        {
            // Takes the 0..20 value. The device gets state minus 10, so 7 sends setbass-3 and 10
            // sends setbass0, while feedback stays on 0..20.
            DBG.i("setBass - zone: " + zone + " state: " + state);

            //validate zone
            if (!validZoneForModel(zone))
            {
                DBG.d("setBass - Zone Invalid for Model : " + zone);
            }
            else if (valueCheck(state, Bass.MAX, Bass.MIN) == false)
            {
                DBG.d("setBass Out Of Range - zone: " + zone + " state: " + state);
            }
            else
            {
                int bassValue = state - Bass.OFFSET;

                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + "setbass" + bassValue, "SET_BASS" + zone);

                if (ConnectionID.IsGroupID(zone))
                {
                    updateGroupBassFb(zone, state);
                }
                else
                {
                    updateBassFb(zone, state);
                }
                // Restarts the bass throttle window, as with volume.
                _restartThrottleBassTimer();
            }
        }

        /*****************************************************************************
	        * Bass Step
         * 
         * No need to use throttling
	        *****************************************************************************/
        public void ZoneSetBassStep(ushort zone, ushort state)
        {
            DBG.i("setBassStep - zone: " + zone + " state: " + state);

            // A state of 1 means up; any other value means down.
            bool incBass = state == 1;

            //validate zone
            if (!validZoneForModel(zone))
            {
                DBG.d("setBassStep - Zone Invalid for Model : " + zone);
            }
            else if (ConnectionID.IDType(zone) == ConnectionID.TYPE_GROUP)
            {
                // Don't work out the new value, the Director does this itself.
                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + "bass" + (incBass ? "+" : "-"), "GRP_BASS" + zone);
            }
            else
            {
                // Steps the cached value by 1, clamped to 0..20, then goes through ZoneSetBass.
                ZoneSetBass(zone, stepValue(incBass, _zoneBass[OutputToIndex(zone)], Bass.MAX, Bass.MIN, Bass.INCREMENT));
            }
        }

        /*****************************************************************************
	        * Treble
         * 
         * Throttled
	        *****************************************************************************/
        public void ZoneSetTreble(ushort zone, ushort state)
        {
            // Same 0..20 to -10..+10 conversion as bass, so 13 sends settreble3.
            DBG.i("setTreble - zone: " + zone + " state: " + state);

            //validate zone
            if (!validZoneForModel(zone))
            {
                DBG.d("setTreble - Zone Invalid for Model : " + zone);
            }
            else if (valueCheck(state, Treble.MAX, Treble.MIN) == false)
            {
                DBG.d("setTreble Out Of Range - zone: " + zone + " state: " + state);
            }
            else
            {
                int trebleValue = state - Treble.OFFSET;

                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + "settreble" + trebleValue, "SET_TREBLE" + zone);

                if (ConnectionID.IsGroupID(zone))
                {
                    updateGroupTrebleFb(zone, state);
                }
                else
                {
                    updateTrebleFb(zone, state);
                }
                // Restarts the treble throttle window.
                _restartThrottleTrebleTimer();
            }
        }

        /*****************************************************************************
	        * Treble Step
         *
         * Not throttled
	        *****************************************************************************/
        public void ZoneSetTrebleStep(ushort zone, ushort state)
        {
            DBG.i("setTrebleStep - zone: " + zone + " state: " + state);

            // A state of 1 means up; any other value means down.
            bool incTreble = state == 1;

            //validate zone
            if (!validZoneForModel(zone))
            {
                DBG.d("setTrebleStep - Zone Invalid for Model : " + zone);
            }
            else if (ConnectionID.IDType(zone) == ConnectionID.TYPE_GROUP)
            {
                // Don't work out the new value, the Director does this itself.
                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + "treble" + (incTreble ? "+" : "-"), "GRP_TREBLE" + zone);
            }
            else
            {
                // Steps the cached value by 1, clamped to 0..20, then goes through ZoneSetTreble.
                ZoneSetTreble(zone, stepValue(incTreble, _zoneTreble[OutputToIndex(zone)], Treble.MAX, Treble.MIN, Treble.INCREMENT));
            }
        }

        /*****************************************************************************
	        * ZoneSetLipsync
         * Not throttled
	        *****************************************************************************/
        public void ZoneSetLipsync(ushort zone, ushort state)
        {
            // Accepts 0..19 for single zones only. The value is sent as given and feedback updates
            // at once.
            DBG.i("setLipsync - zone: " + zone + " state: " + state);

            //validate zone
            if (!validZoneForModel(zone))
            {
                DBG.d("setLipsync - Zone Invalid for Model : " + zone);
            }
            else if (valueCheck(state, Lipsync.MAX, Lipsync.MIN) == false)
            {
                DBG.d("setLipsync Out Of Range - zone: " + zone + " state: " + state);
            }
            else if (ConnectionID.IsGroupID(zone))
            {
                DBG.d("setLipsync not valid for group");
            }
            else
            {
                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + "setlipsync" + state, "SET_LIPSYNC" + zone);
                updateLipsyncFb(zone, state);
            }
        }

        /*****************************************************************************
	        * ZoneSetLipsyncStep
         *
         * Not throttled, Lipsync seems to go 13, 17, 19, and nothing else
	        *****************************************************************************/
        public void ZoneSetLipsyncStep(ushort zone, ushort state)
        {
            DBG.i("setLipsyncStep - zone: " + zone + " state: " + state);

            // A state of 1 means up; any other value means down.
            bool incLipsync = state == 1;

            //validate zone
            if (!validZoneForModel(zone))
            {
                DBG.d("setLipsyncStep - Zone Invalid for Model : " + zone);
            }
            else if (ConnectionID.IDType(zone) != ConnectionID.TYPE_GROUP)
            {
                // Only single zones step, by 1 within 0..19. Groups get no command.
                ZoneSetLipsync(zone, stepValue(incLipsync, _zoneLipsync[OutputToIndex(zone)], Lipsync.MAX, Lipsync.MIN, Lipsync.INCREMENT));
            }
        }

        ///AUDIO INPUT SWITCHING
        /*****************************************************************************
	        * Device Zone Switch
	        *****************************************************************************/
        public void ZoneSetAudioInput(ushort zone, ushort source)
        {
            // A source of 0 means turn the zone off instead of switching.
            if (source == 0)
            {
                ZoneSetPower(zone, 0);
            }
            else if (validZoneForModel(zone) && validSourceForModel(source))
            {
                // Both the zone name and the input name come from ConnectionID; no local feedback
                // is sent until the device reports the source.
                sendToQueue(ConnectionID.OutputIDToName(zone) + "source" + ConnectionID.InputIDToName(source), "ZONE_SWITCH" + zone);
            }
            else
            {
                DBG.d(String.Format("Invalid setSource - zone: {0:X4}, source: {1:X4}, ", zone, source));
            }
        }

        // The Director converts a "stereo" selection of inputs 1-2 or 5-6 simply to input 1 or 5.
        // Also, we're assuming that DDRCs always send individual mono messages, so the user effectively gets to see the whole list.
        // However, we also want to present the whole list to the user, meaning Dante 1&2 should be chosen with index 1. Since there's
        // nothing in between, assume that the user knows this is a stereo pair.

        // This function translates a selected input to the index actually required by the device.
        public ushort AdjustSourceForStereo(ushort input)
        {
            // An invalid ID is returned unchanged.
            if (ConnectionID.IsValidID(input))
            {
                byte deviceID = ConnectionID.DanteDeviceFromID(input);
                ushort val = ConnectionID.IndexFromID(input);
                ushort type = ConnectionID.IDType(input);

                // Local analog or DAD
                // Rewrite IDs that contain 0 for consistency, so rest of code doesn't have to deal with multiple IDs.
                if (deviceID == 0 || (DanteInfo != null && deviceID == DanteInfo.id))
                {
                    // Rebuilds the ID from its own parts, so different encodings of the same local
                    // source end up as one ID.
                    input = ConnectionID.ConstructInputID(deviceID, true, type, val);
                }
                // Remote source that's a receiver (if ID library is working correctly, this should be the only remote type allowed
                // through the initial validity check in ZoneSetAudioInput().
                else if (!ConnectionID.IsStereoID(input) && type == ConnectionID.TYPE_DANTE)
                {
                    // Halves the index of a mono remote receiver, so 2 and 3 both become 1 and 0
                    // and 1 become 0. Stereo IDs are left alone.
                    input = ConnectionID.ConstructInputID(deviceID, true, type, (ushort)(val / 2));
                }
            }
            // Other remote types pass through unchanged.
            return input;
        }

        // Takes a Dante source and returns a local source ID that begins with ConnectionId.ANALOG.
        // If it's this device's 1st pair, it just returns the local index.
        public ushort DanteToLocalSource(ushort input)
        {
            byte deviceID = ConnectionID.DanteDeviceFromID(input);
            // Only a stereo Dante ID from this unit maps to the local analog ID with the same
            // index. Anything else, including any ID while DanteInfo is null, gives 0.
            if (DanteInfo == null || deviceID != DanteInfo.id || !ConnectionID.IsDanteID(input) || !ConnectionID.IsStereoID(input))
            {
                input = 0;
            }
            else
            {
                input = ConnectionID.ConstructInputID(0, true, ConnectionID.TYPE_ANALOG, ConnectionID.IndexFromID(input));
            }

            return input;
        }

        // Takes a local source ID and returns a Dante source ID.
        public ushort LocalToDanteSource(ushort input)
        {
            // Maps an analog ID to a Dante receiver ID on this unit with the same index.
            // Non-analog input, or a null DanteInfo, gives 0.
            if (!ConnectionID.IsAnalogID(input) || DanteInfo == null)
            {
                input = 0;
            }
            else
            {
                input = ConnectionID.ConstructInputID(DanteInfo.id, true, ConnectionID.TYPE_DANTE, ConnectionID.IndexFromID(input));
            }
            return input;
        }
        #endregion

        #region Group Methods

        /// <summary>
        /// Set a zone to a different zone group
        /// </summary>
        /// <param name="zone">Analog zone to update</param>
        /// <param name="group">Zone that leads the group. Zone Group 0 means no group.</param>
        public void SetGroup(ushort zone, ushort group, ushort force)
        {
            // Can only be in one group, no matter what the format says.
            if (validZoneForModel(zone) && ConnectionID.IsAnalogID(zone) && group <= _groups.Length)
            {
                // The zone must be a valid analog zone and group at most the model's group count,
                // with 0 meaning no group. Asking again for the group already cached, with force
                // 0, sends 0, so a repeat press removes the zone. The cache waits for the device's
                // grp reply.
                if (_zoneGroup[OutputToIndex(zone)] == group && force == 0)
                {
                    group = 0;
                }
                // Sent with a null tag, so any reply is handled only through the zone pattern.
                sendToQueue(ConnectionID.OutputIDToName(zone)
                            + "incGRP" + group, null);
            }
            else
            {
                DBG.d(String.Format("setGroup - Zone {0} or Group {1} invalid, for model {2}", zone, group, _model));
            }
        }


        #endregion

        #region Timer Callbacks

        void _onTargetVolumeTimer(AsyncTimer firedBy)
        {
            // Publishes every slot holding a target, 0 included, and clears it, so each held
            // target reaches feedback once.
            for (ushort i = 0; i < _zoneTargetVolume.Length; i++)
            {
                if (_zoneTargetVolume[i] >= 0)
                {
                    updateVolumeFb(IndexToOutput(i), (ushort)_zoneTargetVolume[i]);
                    _zoneVolume[i] = _zoneTargetVolume[i];
                    _zoneTargetVolume[i] = -1;
                }
            }
        }

        void _onTargetBassTimer(AsyncTimer firedBy)
        {
            // Same publishing pass for bass targets, on the 0..20 scale.
            for (ushort i = 0; i < _zoneTargetBass.Length; i++)
            {
                if (_zoneTargetBass[i] >= 0)
                {
                    updateBassFb(IndexToOutput(i), (ushort)_zoneTargetBass[i]);
                    _zoneBass[i] = _zoneTargetBass[i];
                    _zoneTargetBass[i] = -1;
                }
            }
        }

        void _onTargetTrebleTimer(AsyncTimer firedBy)
        {
            // Same publishing pass for treble targets.
            for (ushort i = 0; i < _zoneTargetTreble.Length; i++)
            {
                if (_zoneTargetTreble[i] >= 0)
                {
                    updateTrebleFb(IndexToOutput(i), (ushort)_zoneTargetTreble[i]);
                    _zoneTreble[i] = _zoneTargetTreble[i];
                    _zoneTargetTreble[i] = -1;
                }
            }
        }

        void _onTargetLipsyncTimer(AsyncTimer firedBy)
        {
            // Same publishing pass for lipsync targets.
            for (ushort i = 0; i < _zoneTargetLipsync.Length; i++)
            {
                if (_zoneTargetLipsync[i] >= 0)
                {
                    updateLipsyncFb(IndexToOutput(i), (ushort)_zoneTargetLipsync[i]);
                    _zoneLipsync[i] = _zoneTargetLipsync[i];
                    _zoneTargetLipsync[i] = -1;
                }
            }
        }

        void _onThrottleVolumeTimer(AsyncTimer firedBy)
        {
            // Closes the window, so later volume replies go straight to feedback.
            _throttleVolume = false;
        }

        void _onThrottleBassTimer(AsyncTimer firedBy)
        {
            // Closes the bass window.
            _throttleBass = false;
        }

        void _onThrottleTrebleTimer(AsyncTimer firedBy)
        {
            // Closes the treble window.
            _throttleTreble = false;
        }

        #endregion

        #region Timer Reset Functions

        void _restartThrottleVolumeTimer()
        {
            // The flag is set before the timer restarts, so replies that arrive in between are
            // already held.
            _throttleVolume = true;
            _throttleVolumeTimer.Stop();
            // The throttle timer uses 5000 and the target timers 3000.
            _throttleVolumeTimer.CreateTimer(5000);
        }

        void _restartTargetVolumeTimer()
        {
            // Stopping and recreating restarts the countdown, so each new reply postpones
            // publication again.
            _targetVolumeTimer.Stop();
            _targetVolumeTimer.CreateTimer(3000);
        }

        void _restartThrottleBassTimer()
        {
            _throttleBass = true;
            _throttleBassTimer.Stop();
            _throttleBassTimer.CreateTimer(5000);
        }

        void _restartTargetBassTimer()
        {
            _targetBassTimer.Stop();
            _targetBassTimer.CreateTimer(3000);
        }

        void _restartThrottleTrebleTimer()
        {
            _throttleTreble = true;
            _throttleTrebleTimer.Stop();
            _throttleTrebleTimer.CreateTimer(5000);
        }

        void _restartTargetTrebleTimer()
        {
            _targetTrebleTimer.Stop();
            _targetTrebleTimer.CreateTimer(3000);
        }

        void _restartTargetLipsyncTimer()
        {
            _targetLipsyncTimer.Stop();
            _targetLipsyncTimer.CreateTimer(3000);
        }

        #endregion

        #region Constants

        #region Model Definition

        //maintaining for legacy support
        public enum DirectorModels
        {
            /// <summary>
            /// The values are 1-based because they index the per-model tables directly, whose entry
            /// 0 is unused.
            /// </summary>
            D4600 = 1,
            M4800 = 2,
            M6400 = 3,
            D2800 = 4,
            M4800D = 5,
            M6800D = 6,
        }

        #endregion

        #region CSV Map

        /// <summary>
        /// Column positions, from 1, within each line of the system status report, matched against
        /// the element counter in processCsvLine.
        /// </summary>
        private sealed class CsvMap
        {
            public const ushort NAME = 1;
            public const ushort NUMBER = 2;
            public const ushort POWER_STATE = 3;
            public const ushort INPUT = 4;
            public const ushort VOLUME = 5;
            public const ushort BASS = 6;
            public const ushort TREBLE = 7;
            public const ushort EQ = 8;
            public const ushort GROUP = 9;

            public const ushort TEMP = 10;
            public const ushort SIG_SENSE = 11;
        }

        #endregion

        #region Constraints

        internal sealed class Volume
        {
            /// <summary>
            /// Bounds used by ZoneSetVolume and ZoneSetVolumeStep.
            /// </summary>
            public const ushort MIN = 0;
            public const ushort MAX = 100;
            public const ushort INCREMENT = 2;
            public const ushort OFFSET = 0;
        }

        internal sealed class Bass
        {
            public const ushort MIN = 0;
            public const ushort MAX = 20;
            public const ushort INCREMENT = 1;
            /// <summary>
            /// The 0..20 scale with offset 10: it is subtracted when sending bass and added back
            /// when parsing it.
            /// </summary>
            public const ushort OFFSET = 10;        // Zone level = DSP + Offset
        }

        internal sealed class Treble
        {
            public const ushort MIN = 0;
            public const ushort MAX = 20;
            public const ushort INCREMENT = 1;
            /// <summary>
            /// Same offset arrangement as bass, for treble.
            /// </summary>
            public const ushort OFFSET = 10;        // Zone level = DSP + Offset
        }

        internal sealed class Lipsync
        {
            public const ushort MIN = 0;
            /// <summary>
            /// Lipsync has no offset: the value is sent and reported as it is, within 0..19.
            /// </summary>
            public const ushort MAX = 19;
            public const ushort INCREMENT = 1;
            public const ushort OFFSET = 0;        // Zone level = DSP + Offset
        }

        internal sealed class EQ
        {
            /// <summary>
            /// Range that ZoneSetEQ enforces.
            /// </summary>
            public const ushort MIN = 1;
            public const ushort MAX = 6;
        }

        #endregion

        #endregion
    }
}
