/*
 * Declares delegates for raw bytes received and byte counts sent.
 */
using Janus.Comms;

namespace Janus.Comms
{
	internal delegate void DataReceivedEventHandler(object sender, byte[] data);
	internal delegate void DataSentEventHandler(object sender, int bytes);

}
