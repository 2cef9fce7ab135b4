/*
 * Provides leveled, per-subsystem logging for the program. Callers log through instances or the
 * shared DBG at one of five levels. Each message is checked against a global level and a cache of
 * subsystem values resolved from patterns, then formatted, truncated and written to custom logger
 * callbacks, the Crestron console and a broadcaster. It can also be kept in a rolling in-memory
 * history. Nearly all state is static, so settings made through any instance or through "debug
 * ..." console commands apply process-wide. With no parsed patterns every subsystem resolves to
 * off, so the console handler and the custom-logger check parse the stored pattern string when the
 * list is empty; the class also keeps recent exceptions and two retry counters for console
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Crestron.SimplSharp;

using Janus;
using Janus.ThreadSafe;

namespace Janus.Debug
{
	public class Debug
	{
		/*
        ** Debug levels.
        */
		public const uint LEVEL_ERROR    = 0;
		public const uint LEVEL_WARNING  = 1;
		public const uint LEVEL_INFO     = 2;
		public const uint LEVEL_DEBUG    = 3;
		public const uint LEVEL_VERBOSE  = 4;
		/// <summary>
		/// Highest level; msg clamps larger levels to it so that LEVEL_STR[level] stays in range.
		/// </summary>
		public const uint LEVEL_MAX      = 4;

		/// <summary>
		/// Default truncation length in characters for a logged line and for hexify output; a
		/// max_debug= entry overrides it until the next pattern parse resets it.
		/// </summary>
		const uint DEFAULT_MAX_DEBUG_LENGTH = 10000;

		// Static shared debug setup.
		static uint _MAX_DEBUG_LENGTH = DEFAULT_MAX_DEBUG_LENGTH;

		/// <summary>
		/// Level tags put before each message, indexed by level: entry 0 is for errors and entry 4
		/// for verbose.
		/// </summary>
		readonly string[] LEVEL_STR = new string[]{ "E ", "W ", "I ", "D ", "V " };
 
		/**
         *  @brief  Instance of the static debug facility for ease of
         *          use in building debug expressions.
         */
        public static readonly Debug DBG = new Debug();

        /// <summary>
        /// Assigned in the parameterless constructor, which runs for DBG during type
        /// initialization, so the static ConsoleOut can use it whichever instance logs.
        /// </summary>
        private static DebugBroadcaster _debugBroadcaster;

        /// <summary>
        /// Instance property backed by a static field, so setting it on any Debug object changes
        /// the logger ConsoleOut uses for every message.
        /// </summary>
        public System.Action<string> CustomLogger { 
			get
			{
				return _CustomLogger; 
			}
			set
			{ 
				_CustomLogger = value;
			}
		}

		private static System.Action<string> _CustomLogger;
		/// <summary>
		/// Logger picked by the last OnCheckCustomLogger pass in _wanted; ConsoleOut writes to it
		/// in addition to _CustomLogger.
		/// </summary>
		private static System.Action<string> _localCustomLogger;


		/// <summary>
		/// Returns the logger to use for the given Debug instance, or null if this check supplies
		/// none.
		/// </summary>
		public delegate System.Action<string> CustomLoggerCheck(Debug forDebug);

        private static CustomLoggerCheck _onCheckCustomLogger;
     
		/// <summary>
		/// Also static-backed; when set, every message check runs these callbacks and may switch
		/// printing on or off as a result.
		/// </summary>
		public CustomLoggerCheck OnCheckCustomLogger
        {
			get
			{
				return _onCheckCustomLogger;
			}
			set
			{
                _onCheckCustomLogger = value;
			}
        }
			
		/*
        ** Public State Variables (read-only).
        */

        public bool Enabled { get { return _debugPrint; } }
		public uint Level { get { return _debugLevel; } }
		public string SubSystems { get { return _debugSubSystems; } }

        /*
        ** Static Variables.
        */
		static bool _debugPrint = false;
		/// <summary>
		/// True when printing or the rolling trace is on; when false, _wanted and binary return
		/// before any formatting or subsystem lookup.
		/// </summary>
		static bool _anyDebugWanted = false;
		/// <summary>
		/// Stored pattern string, parsed into _subsystemPatterns only by setSubsystems or when the
		/// pattern list is found empty.
		/// </summary>
		static string _debugSubSystems = "*";
		static bool _showCat = false;
		static uint _debugLevel = LEVEL_ERROR;

		/// <summary>
		/// Holds at most 100 entries; LogException drops the oldest first.
		/// </summary>
		static TSList<ExceptionLogEntry> _exceptionLog = new TSList<ExceptionLogEntry>();
		/// <summary>
		/// Both keys exist from the start so that the += in MsgRetried and RetryLimitExceeded
		/// always finds them.
		/// </summary>
		static TSDictionary<string,int> _retryDetails = new TSDictionary<string, int>()
		{
			{"Retry Count",0},
			{"Retry Limit Exceeded",0}
		};

        /*
        ** Subsystem Variables.
        */

		struct SubsysMatch
		{
			/// <summary>
			/// Compiles the pattern once; value is -2 for off, -1 for "use the global level", or an
			/// explicit level 0 and up.
			/// </summary>
			public SubsysMatch(string m, int v)
			{
				match = new Regex(m);
				value = v;
			}
			public Regex match;
			public int value;
		}
		/// <summary>
		/// Ordered list; the last pattern that matches a subsystem name decides its value.
		/// </summary>
		static List<SubsysMatch> _subsystemPatterns = new List<SubsysMatch>();
		static Utils.Locker _subsystemPatternsLock = new Utils.Locker();
		/// <summary>
		/// Cache of resolved values per full subsystem name, filled lazily by _wanted and rebuilt
		/// after each pattern parse.
		/// </summary>
		static Dictionary<string,int> _subsystems = new Dictionary<string, int>();
		static Utils.Locker _subsystemsLock = new Utils.Locker();

        /*
        ** Rolling debug history.
        */
		static uint _rollingTraceBlocks = DEFAULT_ROLLING_TRACE_BLOCKS;
		/// <summary>
		/// Ring of blocks holding up to ROLLING_TRACE_BLOCK_SIZE lines each; null while the rolling
		/// trace is off. With the defaults it keeps up to 50 × 1000 = 50,000 lines.
		/// </summary>
		static List<string>[] _rollingTrace = null;
		/// <summary>
		/// Index of the block being filled; uint.MaxValue marks the trace as off, which
		/// dumpRollingTrace checks.
		/// </summary>
		static uint _rtIndex = uint.MaxValue;
		static Utils.Locker _rollingTraceLock = new Utils.Locker();
		const uint ROLLING_TRACE_BLOCK_SIZE = 1000;
		const uint DEFAULT_ROLLING_TRACE_BLOCKS = 50;

        /*
        ** Private variables.
        */
		string _prefix = "";
		string _subsystem = "";

		/*
        ** Regular expressions.
        */

        static readonly Regex BAD_STR_RE     = new Regex( @"[^\t\r\n -~]" ); // Detect bad ASCII chars.
		/// <summary>
		/// Splits a comma-separated pattern list into its entries.
		/// </summary>
		static readonly Regex MATCH_SUBSYSTEMS = new Regex( @"[^,]+" );
		/// <summary>
		/// Splits one entry into a name, an optional ':' or '=' operator and the rest; e.g.
		/// "Janus.Net:3" gives "Janus.Net", ":" and "3".
		/// </summary>
		static readonly Regex MATCH_SUBSYSTEM  = new Regex( @"^([^:=]*)([:=]?)(.*)" );
        
		/*
        ** CTor.
        */
		public Debug()
		{
			// Every instance made with this constructor adds one more handler to the broadcaster's
			// ConsoleCommand event.
			_debugBroadcaster = DebugBroadcaster.Get();
            _debugBroadcaster.ConsoleCommand += _debugBroadcaster_ConsoleCommand;
		}

        void _debugBroadcaster_ConsoleCommand(object sender, DebugConsoleCommand e)
        {
            ConsoleCommand(e.ConsoleCommand);
        }

		/*
        ** CTor with user defined subsystem key.
        */
		public Debug(string subsystem)
		{
			// Instances made this way do not subscribe to console commands; msg prefixes each
			// call's subsystem with this key.
			_subsystem = subsystem;
		}

		/*
        ** CTor which can register the class name and object Id as the subsystem.
        */
		public Debug(object traceObject) : this(traceObject,false) 
		{
		}
		public Debug(object traceObject, bool showObjectId)
		{
			if (showObjectId)
			{
				_prefix = ObjectID(traceObject) + ": ";
			}
			else
			{
				_prefix = "";
			}
			// Using the type's full name lets a pattern such as "Janus.Net.*" select whole
			// namespaces; showObjectId adds an ObjectID prefix to every line.
			_subsystem = traceObject.GetType().FullName;
		}
        
		/*
        ** Log messages if debug for their debug level and subsystem is enabled.
        */
		public void binary(string header, byte[] data)
		{
			binary(header, data, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void binary(string header, byte[] data, string subsystem)
		{
			binary(header, data, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void binary(string header, byte[] data, string subsystem, uint level)
		{
			binary(header, data, subsystem, level, _MAX_DEBUG_LENGTH);
		}
		/// <summary>
		/// Skips all work when nothing is wanted; otherwise it passes a lambda so that hexify runs
		/// only if _wanted accepts the subsystem and level. A null array logs as header + "null",
		/// since hexify returns "" for it.
		/// </summary>
		public void binary(string header, byte[] data, string subsystem, uint level, uint maxDebugLen)
		{
			if (_anyDebugWanted)
			{
				msg(() => header + (data == null ? "null" : "") + hexify(data, maxDebugLen), subsystem, level, maxDebugLen);
			}
		}
		
		/// <summary>
		/// Writes one finished line to the outputs and, when the trace is on, appends it to the
		/// current rolling block. When a block reaches 1000 lines the index advances, wrapping to
		/// 0, and the block there is replaced by an empty list, which discards the oldest 1000
		/// lines.
		/// </summary>
		static void _plog(string msgText, string id)
		{

			if (id == null) id = "";
			if (_debugPrint)
			{
				ConsoleOut(id + msgText);
			}
			using(_rollingTraceLock.Acquire()) // the console may turn the trace off meanwhile
			{
				if (_rollingTrace != null)
				{
					_rollingTrace[_rtIndex].Add(id + msgText);
					if (_rollingTrace[_rtIndex].Count >= ROLLING_TRACE_BLOCK_SIZE)
					{
						_rtIndex++;
						if (_rtIndex >= _rollingTrace.Length)
						{
							_rtIndex = 0;
						}
						_rollingTrace[_rtIndex] = new List<string>();
					}
				}
			}
		}

		/// <summary>
		/// Builds the final line from the object prefix, an optional "subsystem!", the level tag
		/// and the text. The timestamp goes in id, so it does not count against the limit. A
		/// maxDebugLen of uint.MaxValue means the global limit and 0 means no limit; e.g. limit 10
		/// with "D hello world" (13 chars) gives "D hello wo.....".
		/// </summary>
		void _log(string msgText, string subsystem, uint level, uint maxDebugLen)
		{
            string id = DateTime.Now.ToString() + " ";
			
			msgText = _prefix + (_showCat ? subsystem + "!" : "") + LEVEL_STR[level]  + msgText;
			
			if (maxDebugLen == uint.MaxValue)
				maxDebugLen = _MAX_DEBUG_LENGTH;
			if (maxDebugLen > 0 && msgText.Length > maxDebugLen)
			{
				msgText = msgText.Substring(0, (int)maxDebugLen)+".....";
			}

            _plog(msgText, id);
        }

		/// <summary>
		/// Skips blocks not yet allocated, which occur before the ring first wraps, and lines the
		/// filter rejects when a filter is given.
		/// </summary>
		private static void _dumpRollingTraceBlock(uint i, Regex filter)
		{
			if (_rollingTrace[i] != null)
			{
				foreach (string s in _rollingTrace[i])
				{
					if (filter == null || filter.IsMatch(s))
					{
						ConsoleOut(s);
					}
				}
			}
		}
		/// <summary>
		/// Prints oldest first: the blocks after the current index, which are left from before the
		/// last wrap, then blocks 0 through the current one. Prints nothing when the trace is off.
		/// </summary>
		public static void dumpRollingTrace(Regex filter)
		{
			if (_rtIndex != uint.MaxValue)
			{
				for (uint i = _rtIndex + 1; i < _rollingTrace.Length; i++)
				{
					_dumpRollingTraceBlock(i, filter);
				}
				for (uint i = 0; i <= _rtIndex; i++)
				{
					_dumpRollingTraceBlock(i, filter);
				}
			}
		}

		/*
        ** Returns a string of the data as hex "53 bf" etc. If the 
        ** input is null, a string of zero-length is returned.
        */
		public static string hexify(byte[] data)
		{
			return hexify(data, _MAX_DEBUG_LENGTH, " ");
		}
		public static string hexify(byte[] data, uint maxDebugLen)
		{
			return hexify(data, maxDebugLen, " ");
		}
		public static string hexify(byte[] data, string separator)
		{
			return hexify(data, _MAX_DEBUG_LENGTH, separator);
		}
		/// <summary>
		/// Produces two lowercase hex digits per byte, joined by separator and capped to fit about
		/// maxDebugLen characters; 0 means no cap. Each byte takes tchunk = 2 + separator length,
		/// so with limit 10000 and " " a 5000-byte array exceeds ceil(10000/3) = 3334 and is cut to
		/// 10000/3 = 3333 bytes.
		/// </summary>
		public static string hexify(byte[] data, uint maxDebugLen, string separator)
		{
			if (separator == null) separator = "";
			int length = data == null ? 0 : data.Length;
			int tchunk = 2+separator.Length;
			if (length == 0)
			{
				return "";
			}
			else if (maxDebugLen > 0 && length > Math.Ceiling((double)maxDebugLen/tchunk))
			{
				length = (int)(maxDebugLen/tchunk);
			}
			// Seeding with the first byte puts separators only between bytes.
			var s = new System.Text.StringBuilder(data[0].ToString("x2"), length*tchunk);
			for (int i = 1; i < length; i++) 
			{
				s.Append(separator);
				s.Append(data[i].ToString("x2"));
			}
			return s.ToString();
		}
		/*
        ** Pass the string through only if it seems OK, else hexify the bugger.
        */
		public string SafeString(string str)
		{
			// Any control or non-ASCII character makes the whole string log as hex; Encoding.ASCII
			// turns non-ASCII characters into '?' (3f) bytes.
			if(BAD_STR_RE.IsMatch(str))
			{
				return hexify(System.Text.Encoding.ASCII.GetBytes(str));
			}
			else
			{
				return str;
			}
		}
		/*
         * String message.
         */
		public void msg(string msgText)
		{
			// String overloads default to no extra subsystem, LEVEL_DEBUG and the global length
			// limit; they all end in msg(object, ...).
			msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void msg(string msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void msg(string msgText, uint level)
		{
			msg(msgText, "", level, _MAX_DEBUG_LENGTH);
		}
		public void msg(string msgText, string subsystem, uint level)
		{
			msg(msgText, subsystem, level, _MAX_DEBUG_LENGTH);
		}

		/*
         * Func<string> message.
         */
		public void msg(Func<string> msgText)
		{
			// Func<string> overloads defer building the text until the message is known to be
			// wanted.
			msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void msg(Func<string> msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void msg(Func<string> msgText, uint level)
		{
			msg(msgText, "", level, _MAX_DEBUG_LENGTH);
		}
  		public void msg(Func<string> msgText, string subsystem, uint level)
		{
			msg(msgText, subsystem, level, _MAX_DEBUG_LENGTH);
		}
		public void msg(Func<string> msgText, string subsystem, uint level, uint maxDebugLen)
		{
			// The cast selects the object overload below instead of calling this overload again.
			msg((object)msgText, subsystem, level, maxDebugLen);
		}

	    /*
         *  Main implementation. Parameter verification should be done in 
         *  wrappers to avoid recursion. If you don't call msg indirectly
         *  this way, verification will never happen because it's the only 
         *  way into the _log() function where the message text and level are
         *  actually used.
		 */
		public void msg(object msgText, string subsystem, uint level, uint maxDebugLen)
		{
			// Joins the instance key and the call key with a dot when both are set, e.g.
			// "Janus.Net.Tcp" and "rx" give "Janus.Net.Tcp.rx"; if either is empty the other is
			// used alone.
			if (_subsystem.Length > 0 && subsystem.Length > 0)
			{
				subsystem = _subsystem + "." + subsystem;
			}
			else
			{
				subsystem = _subsystem + subsystem;
			}
			if (_wanted(subsystem, level, maxDebugLen))
			{
				// Clamped only after the filter, so a level above 4 is compared as given and then
				// tagged as verbose.
				if (level > LEVEL_MAX)
					level = LEVEL_MAX;
                // The delegate runs only here, after the message has passed the filter.
                if (msgText is Func<string>)
                    msgText = ((Func<string>)msgText)();
                _log((string)msgText, subsystem, level, maxDebugLen);
			}
		}
		
		/// <summary>
		/// The custom-logger callbacks run first on every call and change global state. If no
		/// callback supplies a logger, printing is switched off. A newly supplied logger sets the
		/// level to INFO, parses the patterns if none exist and switches printing on.
		/// </summary>
		private bool _wanted(string subsystem, uint level, uint maxDebugLen)
		{
            if (_onCheckCustomLogger != null)
            {
                _localCustomLogger = null;

                // Callbacks are tried in order, and the first one returning a non-null logger
                // wins.
                foreach (CustomLoggerCheck logCheck in _onCheckCustomLogger.GetInvocationList())
                {
                    _localCustomLogger = logCheck(this);
                    if (_localCustomLogger != null)
                        break;
                }

                if ((_localCustomLogger == null) && (_debugPrint == true))
                {
                    setPrint(false);
                }
                else if ((_localCustomLogger != null) && (_debugPrint == false))
                {
                    setLevel(LEVEL_INFO);

                    // Without parsed patterns every subsystem resolves to off, so the stored
                    // pattern string is parsed first.
                    if (_subsystemPatterns.Count == 0)
                    {
                        _processSubSystemPatterns(_debugSubSystems);
                    }

                    setPrint(true);
                }
            }

            bool wanted = _anyDebugWanted;
			if (wanted)
			{
				int msglev;
				using(_subsystemsLock.Acquire()) // other threads add subsystems or replace them all
				{
					if (!_subsystems.ContainsKey(subsystem))
					{
						_initSubsystem(subsystem);
					}
					msglev = _subsystems[subsystem];
				}
				// -1 means "use the global level"; -2 fails msglev >= 0 and blocks everything.
				// E.g. a subsystem value of 2 passes errors, warnings and info but not debug (3).
				if (msglev == -1)
					msglev = (int)_debugLevel;
				wanted = (msglev >= 0 && level <= msglev);
			}
			return wanted;
		}

		/*
         * Error reporting.
         */
		public void e(string msgText)
		{
			// The e, w, i, d and v wrappers fix the level to error, warning, info, debug and
			// verbose; their maxDebugLen overloads change the length limit for that call only.
			msg(msgText, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
		}
		public void e(string msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
		}
		public void e(string msgText, string subsystem, uint maxDebugLen)
		{
			msg(msgText, subsystem, LEVEL_ERROR, maxDebugLen);
		}

		public void e(Func<string> msgText)
		{
			msg(msgText, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
		}
		public void e(Func<string> msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
		}
		public void e(Func<string> msgText, string subsystem, uint maxDebugLen)
		{
			msg(msgText, subsystem, LEVEL_ERROR, maxDebugLen);
		}
		/*
         * Warning reporting.
         */
		public void w(string msgText)
		{
			msg(msgText, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
		}
		public void w(string msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
		}
		public void w(string msgText, string subsystem, uint maxDebugLen)
		{
			msg(msgText, subsystem, LEVEL_WARNING, maxDebugLen);
		}
		public void w(Func<string> msgText)
		{
			msg(msgText, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
		}
		public void w(Func<string> msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
		}
		public void w(Func<string> msgText, string subsystem, uint maxDebugLen)
		{
			msg(msgText, subsystem, LEVEL_WARNING, maxDebugLen);
		}
		/*
         * Info reporting.
         */
		public void i(string msgText)
		{
			msg(msgText, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
		}
		public void i(string msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
		}
		public void i(string msgText, string subsystem, uint maxDebugLen)
		{
			msg(msgText, subsystem, LEVEL_INFO, maxDebugLen);
		}
		public void i(Func<string> msgText)
		{
			msg(msgText, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
		}
		public void i(Func<string> msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
		}
		public void i(Func<string> msgText, string subsystem, uint maxDebugLen)
		{
			msg(msgText, subsystem, LEVEL_INFO, maxDebugLen);
		}

		/*
         * Debug reporting.
         */
		public void d(string msgText)
		{
			msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void d(string msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void d(string msgText, string subsystem, uint maxDebugLen)
		{
			msg(msgText, subsystem, LEVEL_DEBUG, maxDebugLen);
		}
		public void d(Func<string> msgText)
		{
			msg(msgText, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void d(Func<string> msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void d(Func<string> msgText, string subsystem, uint maxDebugLen)
		{
			msg(msgText, subsystem, LEVEL_DEBUG, maxDebugLen);
		}
		/*
         * Verbose reporting.
         */
		public void v(string msgText)
		{
			msg(msgText, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
		}
		public void v(string msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
		}
		public void v(string msgText, string subsystem, uint maxDebugLen)
		{
			msg(msgText, subsystem, LEVEL_VERBOSE, maxDebugLen);
		}
		public void v(Func<string> msgText)
		{
			msg(msgText, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
		}
		public void v(Func<string> msgText, string subsystem)
		{
			msg(msgText, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
		}
		public void v(Func<string> msgText, string subsystem, uint maxDebugLen)
		{
			msg(msgText, subsystem, LEVEL_VERBOSE, maxDebugLen);
		}
		/*
		** Error binary.
		 */
		public void ebin(string header, byte[] data)
		{
			// ebin through vbin do the same for binary dumps.
			binary(header, data, "", LEVEL_ERROR, _MAX_DEBUG_LENGTH);
		}
		public void ebin(string header, byte[] data, string subsystem)
		{
			binary(header, data, subsystem, LEVEL_ERROR, _MAX_DEBUG_LENGTH);
		}
		public void ebin(string header, byte[] data, string subsystem, uint maxDebugLen)
		{
			binary(header, data, subsystem, LEVEL_ERROR, maxDebugLen);
		}
		/*
		** Warning binary.
		 */
		public void wbin(string header, byte[] data)
		{
			binary(header, data, "", LEVEL_WARNING, _MAX_DEBUG_LENGTH);
		}
		public void wbin(string header, byte[] data, string subsystem)
		{
			binary(header, data, subsystem, LEVEL_WARNING, _MAX_DEBUG_LENGTH);
		}
		public void wbin(string header, byte[] data, string subsystem, uint maxDebugLen)
		{
			binary(header, data, subsystem, LEVEL_WARNING, maxDebugLen);
		}
		/*
		** Info binary.
		 */
		public void ibin(string header, byte[] data)
		{
			binary(header, data, "", LEVEL_INFO, _MAX_DEBUG_LENGTH);
		}
		public void ibin(string header, byte[] data, string subsystem)
		{
			binary(header, data, subsystem, LEVEL_INFO, _MAX_DEBUG_LENGTH);
		}
		public void ibin(string header, byte[] data, string subsystem, uint maxDebugLen)
		{
			binary(header, data, subsystem, LEVEL_INFO, maxDebugLen);
		}
		/*
		** Debug binary.
		 */
		public void dbin(string header, byte[] data)
		{
			binary(header, data, "", LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void dbin(string header, byte[] data, string subsystem)
		{
			binary(header, data, subsystem, LEVEL_DEBUG, _MAX_DEBUG_LENGTH);
		}
		public void dbin(string header, byte[] data, string subsystem, uint maxDebugLen)
		{
			binary(header, data, subsystem, LEVEL_DEBUG, maxDebugLen);
		}
		/*
		** Verbose binary.
		 */
		public void vbin(string header, byte[] data)
		{
			binary(header, data, "", LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
		}
		public void vbin(string header, byte[] data, string subsystem)
		{
			binary(header, data, subsystem, LEVEL_VERBOSE, _MAX_DEBUG_LENGTH);
		}
		public void vbin(string header, byte[] data, string subsystem, uint maxDebugLen)
		{
			binary(header, data, subsystem, LEVEL_VERBOSE, maxDebugLen);
		}

        /*
         ** Process debug projector subsystems patterns.  Assume a chaos of threads
         ** doing this.
         */

        static void _processSubSystemPatterns(string patterns) 
		{
			// Rebuilds the pattern list from a comma list of entries. "name=value" entries set
			// options (show_cat, max_debug, rolling_trace_blocks), which are first reset to their
			// defaults. Other entries become patterns: "name" uses the global level, "name:3"
			// level 3 and "-name" off.
			MatchCollection mc = MATCH_SUBSYSTEMS.Matches(patterns);

			using(_subsystemPatternsLock.Acquire())
			{
				_subsystemPatterns = new List<SubsysMatch>();
				_showCat = false;
				_MAX_DEBUG_LENGTH = DEFAULT_MAX_DEBUG_LENGTH;
				_rollingTraceBlocks = DEFAULT_ROLLING_TRACE_BLOCKS;

				foreach (Match m in mc)
				{
					Match m2 = MATCH_SUBSYSTEM.Match(m.ToString());
					string ssys = m2.Groups[1].Value;
					string eqop = m2.Groups[2].Value;
					// Null when the part after the operator gives no number; such entries fall
					// back to the defaults below.
					int? lev    = Utils.Int.ParseOrNull(m2.Groups[3].Value);
					
					if (eqop == "=")
					{
						if (ssys == "show_cat")
						{
							_showCat = lev.HasValue && lev>0;
						}
						else if (ssys == "max_debug")
						{
							_MAX_DEBUG_LENGTH = (uint)(lev ?? (int)DEFAULT_MAX_DEBUG_LENGTH);
						}
						else if (ssys == "rolling_trace_blocks")
						{
							// The new block count takes effect the next time the rolling trace is
							// switched on, when the ring is allocated.
							_rollingTraceBlocks = (uint)(lev ?? (int)DEFAULT_ROLLING_TRACE_BLOCKS);
						}
					}
					else
					{
						int val = lev ?? -1;
						// A leading '-' turns the subsystem off whatever level follows.
						if (ssys[0] == '-')
						{
							ssys = ssys.Substring(1);
							val = -2;
						}
						// Makes '.' literal and '*' a wildcard, e.g. "Janus.*" becomes
						// "Janus\..*".
						ssys = ssys.Replace(".","\\.").Replace("*",".*");
						// Two patterns per entry match the name itself and any dotted child, so
						// "Janus.Net" covers "Janus.Net.Tcp" but not "Janus.Network".
						_subsystemPatterns.Add(new SubsysMatch("^"+ssys+"$", val));
						_subsystemPatterns.Add(new SubsysMatch("^"+ssys+"\\.", val));
					}
				}
			}
			// Recheck existing subsystems with new pattern. Side-step deadlock here
			// by operating outside the enumerators.
			Dictionary<string,int> sss = _subsystems;
			{
				// Every name seen so far is resolved again against the new patterns into a fresh
				// dictionary.
				using(_subsystemsLock.Acquire())
				{
					_subsystems = new Dictionary<string, int>();
					foreach (string ss in sss.Keys)
					{
						_initSubsystem(ss);
					}
				}
			}
		}

		/*
         ** Initialise a subsystem (compared with use of pre-existing pattern).
         ** Assume a chaos of threads doing this.
         */

		static void _initSubsystem(string subsystem)
		{
			// Starts from -2 (off) when no pattern matches, then stores the result. E.g. with
			// "*,-Janus.Net", "Janus.Net.Tcp" first gets -1 from "^.*$" and then -2 from
			// "^Janus\.Net\.", so it is off. Exceptions are recorded with LogException, and the
			// work repeats until the name is in the dictionary.
			bool retry;
			do
			{
				retry = false;
				try
				{
					int val = -2;
					foreach (SubsysMatch sm in _subsystemPatterns)
					{
						if (sm.match.IsMatch(subsystem))
						{
							val = sm.value;
						}
					}
					using(_subsystemsLock.Acquire())
					{
						_subsystems[subsystem] = val;
					}
					retry = !_subsystems.ContainsKey(subsystem);
				}
				catch (Exception ex)
				{
					Debug.LogException(ex);
					retry = true;
				}
			}
			while(retry);
		}

        /*
         * Control debug system.
         */
		public static void setSubsystems(string subsystems)
		{
			// Null or empty means all subsystems at the global level.
			if (subsystems == null || subsystems.Length == 0)
				subsystems = "*";
			_debugSubSystems = subsystems;
			_processSubSystemPatterns(subsystems);
		}

		public static void setLevel(uint level)
		{
			// Only subsystems whose value is -1 follow this level; the console command checks the
			// 0–4 range before calling.
			_debugLevel = level;
		}

		public static void setPrint(bool doPrint)
		{
			_debugPrint = doPrint;
			_anyDebugWanted = _debugPrint || _rollingTrace != null;
			// Switching printing on also writes the software version line.
			if (_debugPrint)
				PrintSoftwareVersion();
		}
		
		public static void setRollingTrace(bool doRollingTrace)
		{
			using(_rollingTraceLock.Acquire())
			{
				if (doRollingTrace)
				{
					// Uses the block count from the last pattern parse; switching on again
					// discards any previous history.
					_rollingTrace = new List<string>[_rollingTraceBlocks];
					_rollingTrace[0] = new List<string>();
					_rtIndex = 0;
				}
				else
				{
					_rollingTrace = null;
					_rtIndex = uint.MaxValue;
				}
			}
			_anyDebugWanted = _debugPrint || _rollingTrace != null;
		}

		/*
         * Static output to the custom loggers, the console and the broadcaster.
         */
		public static void ConsoleOut(string msg)
		{
			// Output order: the global custom logger, then the logger picked by _wanted, then the
			// Crestron console, then the broadcaster.
			if (_CustomLogger != null)
			{
				_CustomLogger(msg);
			}

			if (_localCustomLogger != null)
			{
				_localCustomLogger(msg);
			}

            CrestronConsole.PrintLine(msg);

            _debugBroadcaster.Send(msg);
		}
        
		public static void PrintSoftwareVersion()
		{
            ConsoleOut(string.Format("C# Software Version: {0}", Janus.ProjectInfo.ProjectInfo.ProgInfo.version));
		}

        /**
         *  @brief  Return a unique identifier for the object
         *  @param  obj is the Object to be identified
         *  @retval string return the unique identifier in the form myobj#XXXXXXXX
         *          or "null" if the object is null.
         */

        public static string ObjectID(object obj)
        {
            // E.g. "Foo#0012AB3C": the type name without namespace and the hash code as eight
            // uppercase hex digits.
            return (obj == null ? "null" : obj.GetType().Name + "#" + obj.GetHashCode().ToString("X8"));
        }

		public static void LogException(Exception ex)
		{
			DBG.d("Log Exception");

			// Trims to 99 entries before adding, so the log never holds more than 100.
			while (_exceptionLog.Count > 99)
			{
				_exceptionLog.RemoveAt(0);
			}
			_exceptionLog.Add(new ExceptionLogEntry(ex));
		}

		public static void PrintExceptions()
		{
			ConsoleOut("Exceptions count: " + _exceptionLog.Count);
			for (var i = 0; i < _exceptionLog.Count; i++) 
			{
				var entry = string.Format("{0}: {1}",i,_exceptionLog[i].ToString());
				ConsoleOut(entry);
			}
		}

		const string RETRY_COUNT = "Retry Count";

		public static void MsgRetried()
		{
			DBG.d("Message Retried");
			using (_retryDetails.Acquire()) // one increment at a time
			{
				_retryDetails[RETRY_COUNT]+=1;
			}
		}

		const string RETRY_LIMIT_EXCEEDED = "Retry Limit Exceeded";

		public static void RetryLimitExceeded()
		{
			DBG.d(RETRY_LIMIT_EXCEEDED);
			using (_retryDetails.Acquire())
			{
				_retryDetails[RETRY_LIMIT_EXCEEDED] += 1;
			}
		}

		public static void PrintRetryDetails()
		{
			DBG.d("Retry Details:");
			ConsoleOut("Retry Count: " + _retryDetails[RETRY_COUNT]);
			ConsoleOut("Retry Limit Exceeded: " + _retryDetails[RETRY_LIMIT_EXCEEDED]);
		}

        /// <summary>
        /// The second word is the subcommand and an optional third word its argument; any other
        /// word count prints help. The pattern list is parsed first if empty, so that status and
        /// later messages see the stored patterns.
        /// </summary>
        public static void ConsoleCommand(string[] command)
        {
			if (command != null)
			{
                string debugMessage = "";

                foreach (string item in command)
                {
                    debugMessage = debugMessage + " " + item;
                }

                Debug.DBG.d("Debug console command xxx: " + debugMessage);

                if (_subsystemPatterns.Count == 0)
                {
                    _processSubSystemPatterns(_debugSubSystems);
                }

                if (2 == command.Length)
				{
					if (command[1] == "status")
					{
						ConsoleOut("Debug level: " + _debugLevel);
						ConsoleOut("Debug subsystem pattern: " + _debugSubSystems);
						ConsoleOut("Debug print: " + (_debugPrint ? "on" : "off"));
						ConsoleOut("Rolling log: " + (_rollingTrace == null ? "off" : "on"));
						ConsoleOut("Show subsystem: " + (_showCat ? "on" : "off"));

						ConsoleOut("Registered subsystems:");
						foreach (KeyValuePair<string,int > kv in _subsystems)
						{
							// -2 is shown as off and -1 as default, meaning the global level.
							ConsoleOut("  " + kv.Key + ": " + (kv.Value == -2 ? "off" : kv.Value == -1 ? "default" : kv.Value.ToString()));
						}
					}
					else if (command[1] == "exceptions")
					{
						PrintExceptions();
					}
					else if (command[1] == "retries")
					{
						PrintRetryDetails();
					}
					else
						_debugHelp();
				}
				else if (3 == command.Length)
                {
					if (command[1] == "level")
					{
						int? ilev = Utils.Int.ParseOrNull(command[2]);
						// Accepts only 0 to 4; text that is not a number gives null and prints the
						// usage.
						if (ilev == null || ilev < LEVEL_ERROR || ilev > LEVEL_VERBOSE)
						{
							ConsoleOut("debug level <0-"+LEVEL_MAX+">");
						}
						else
						{
							setLevel((uint)ilev);
						}
					}
					else if (command[1] == "rolling")
					{
						if (command[2] == "on" || command[2] == "off")
						{
							setRollingTrace(command[2] == "on");
						}
						else if (command[2] == "print")
						{
							Debug.dumpRollingTrace(null);
						}
						else
						{
							ConsoleOut("debug rolling <on|off|print>");
						}
					}
					else if (command[1] == "print")
					{
						if (command[2] == "on" || command[2] == "off")
						{
							setPrint(command[2] == "on");
						}
						else
						{
							ConsoleOut("debug print <on|off>");
						}
					}
					else if (command[1] == "showsubsystem")
					{
						if (command[2] == "on" || command[2] == "off")
						{
							// Changes only the flag; the next subsystems parse resets it to off
							// unless show_cat=1 is given.
							_showCat = command[2] == "on";
						}
						else
						{
							ConsoleOut("debug showsubsystem <on|off>");
						}
					}
					else if (command[1] == "subsystems")
					{
						// Replaces all patterns and options and re-resolves the cached subsystem
						// values.
						Debug.setSubsystems(command[2]);
					}
					else
						_debugHelp();
				}
				else
					_debugHelp();
			}
		}

		static void _debugHelp()
		{

			ConsoleOut("Debug commands:");
			ConsoleOut("debug level <0-"+LEVEL_MAX+">");
			ConsoleOut("debug rolling <on|off|print>");
			ConsoleOut("debug print <on|off>");
			ConsoleOut("debug showsubsystem <on|off>");
			ConsoleOut("debug subsystems <subsystem-list>");
			ConsoleOut("debug status");
			ConsoleOut("debug exceptions");
			ConsoleOut("debug retries");
		}

        /// <summary>
        /// Hands an HTTP request context from the Crestron web scripting server to the broadcaster.
        /// </summary>
        public void BroadcastSetupFromContext(global::Crestron.SimplSharp.WebScripting.HttpCwsContext context)
        {
            _debugBroadcaster.ProcessRequest(context);
        }
	}
}
