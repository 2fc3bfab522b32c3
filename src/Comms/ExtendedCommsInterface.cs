using System;

namespace Janus.Comms {
	public delegate void ConnectionStatusChangedEventHandler(bool connected);
	public delegate void ReceivedFromNetworkEventHandler(byte[] data);

	/// <summary>
	/// Plain comms face: connect, disconnect, send data and hear what comes back.
	/// </summary>
	public interface ExtendedCommsInterface : IDisposable {
		void Connect();
		void Disconnect();
		bool IsConnected { get; }
		void SendData(byte[] data);
		void SendData(object data);
		event ConnectionStatusChangedEventHandler onConnectionStatusChanged;
		event ReceivedFromNetworkEventHandler onReceivedFromNetwork;
	}
}
