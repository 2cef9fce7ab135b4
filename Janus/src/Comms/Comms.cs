/*
 * Holds one shared encoding, built from code page 28591, for program-wide use.
 */
using System.Text;

namespace Janus.Comms
{
	public class Comms
	{
		public static readonly Encoding BYTE_ENCODING = Encoding.GetEncoding(28591);
	}
}
