using Janus.Comms;

namespace Janus.Comms
{
	internal delegate void DataReceivedEventHandler(object sender, byte[] data);
	internal delegate void DataSentEventHandler(object sender, int bytes);

    internal delegate void ReceivedFromNetworkEventHandler( byte[] data);
    internal delegate void ConnectionStatusChangedEventHandler( bool connected );

	internal interface CommsInterface
	{
		event DataReceivedEventHandler RxEvent;
		event DataSentEventHandler TxEvent;

        event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
        event ConnectionStatusChangedEventHandler onConnectionStatusChanged;

		// Puts data into a socket send buffer, returns with no status as data may be delayed
		void SendData( byte[] data );

		// Puts data into a async socket send, returns immediately & handler provides status
		void SendDataASync( byte[] data );
	}

}
