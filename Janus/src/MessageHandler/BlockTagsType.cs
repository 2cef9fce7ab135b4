#if CRESTRON
using Crestron.SimplSharp;
#endif

using Newtonsoft.Json;

namespace Janus.MessageHandler
{
	/// <summary>
	/// Json message blocks
	/// </summary>
	public enum BlockTagsType {
			SINGLE,
			BLOCKSTART,
			BLOCKEND,
			INBLOCK,
			NONE
		}
}
