using System;
using System.Net;
using CraftStudioMasterCommon;
using Lidgren.Network;

namespace CraftStudioLauncher
{
	class MasterClient
	{
		public IPEndPoint ServerEndPoint;

		NetClient mClient;

		/// <summary>
		/// Disconnect bumps this ticket, so a hostname lookup that finishes afterwards is ignored.
		/// Connect keeps the current value.
		/// </summary>
		int miActiveResolveTicket = 0;

		public Action<UserAccountType> ConnectedHandler;
		public enum DisconnectReason
		{
			CouldNotConnect,
			ProtocolVersionMismatch,
			Unknown
		};
		public Action<DisconnectReason, string> DisconnectedHandler;

		bool mbWasConnected = false;

		public NetPeerStatus Status
		{
			get
			{
				// Reports NotRunning before the first Connect and after a Disconnect.
				if (mClient == null)
					return NetPeerStatus.NotRunning;
				else
					return mClient.Status;
			}
		}

		public MasterClient()
		{
		}

		public void Connect(string _strUsername, string _strPassword, string _strHostname, int _iPort)
		{
			mbWasConnected = false;

			NetPeerConfiguration config = new NetPeerConfiguration("CraftStudioMaster");

			mClient = new NetClient(config);
			mClient.Start();

			// The credentials go in the connect request's hail message and are sent only after the
			// hostname resolves.
			NetOutgoingMessage authMsg = mClient.CreateMessage();
			authMsg.Write(_strUsername);
			authMsg.Write(_strPassword);

			int iResolveTicket = miActiveResolveTicket;
			try
			{
				// Ensure hostname is valid...
				Lidgren.Network.NetUtility.ResolveAsync(_strHostname, _iPort, _serverEndPoint =>
				{
					if (iResolveTicket != miActiveResolveTicket)
						return;
					if (_serverEndPoint == null)
					{
						// Invalid hostname
						if (DisconnectedHandler != null)
						{
							DisconnectedHandler(DisconnectReason.CouldNotConnect, "Invalid hostname");
						}
						return;
					}

					ServerEndPoint = _serverEndPoint;
					mClient.Connect(_serverEndPoint, authMsg);
				}, _e =>
				{
					if (DisconnectedHandler != null)
					{
						DisconnectedHandler(DisconnectReason.CouldNotConnect, "Invalid hostname");
					}
				});
			}
			catch
			{
				// hostname was invalid
				if (DisconnectedHandler != null)
				{
					DisconnectedHandler(DisconnectReason.CouldNotConnect, "Invalid hostname");
				}
			}
		}

		public void Disconnect()
		{
			miActiveResolveTicket++;
			if (mClient != null)
			{
				mClient.Shutdown("");
				mClient = null;
			}
		}

		public void Reset()
		{
			mbWasConnected = false;
			ConnectedHandler = null;
			DisconnectedHandler = null;
			Disconnect();
		}

		public void Pump()
		{
			// Messages are read only while the client is running.
			if (mClient == null || mClient.Status != NetPeerStatus.Running)
				return;

			NetIncomingMessage msg;
			while ((msg = mClient.ReadMessage()) != null)
			{
				switch (msg.MessageType)
				{
					// This message type is used internally by Lidgren to notify us
					// when our connection state changes
					case NetIncomingMessageType.StatusChanged:
					{
						// As the message payload is actually the status byte value, and 
						// not a UTF string, we read it manually
						NetConnectionStatus status = (NetConnectionStatus)msg.ReadByte();
						switch (status)
						{
						case NetConnectionStatus.Connected:
						{
							// Set before the version check, so a later Disconnected status is
							// reported as Unknown rather than CouldNotConnect.
							mbWasConnected = true;

							if (msg.SenderConnection.RemoteHailMessage == null)
							{
								Disconnect();
								if (DisconnectedHandler != null)
									DisconnectedHandler(DisconnectReason.Unknown, "Unexpected protocol error");
								break;
							}

							// The server's hail message starts with the protocol version it is talking
							ushort uiProtocolVersion = msg.SenderConnection.RemoteHailMessage.ReadUInt16();
							// A server reporting version 10 is accepted as version 11. Any other
							// value disconnects.
							if (uiProtocolVersion == 10)
								uiProtocolVersion = 11;

							// If it's not the expected version, we disconnect
							if (uiProtocolVersion != 11)
							{
								Disconnect();
								if (DisconnectedHandler != null)
									DisconnectedHandler(DisconnectReason.ProtocolVersionMismatch, "");

								break;
							}
							else
							{
								// After the version, the hail message carries one byte, the
								// account type.
								UserAccountType accountType = (UserAccountType)msg.SenderConnection.RemoteHailMessage.ReadByte();
								if (ConnectedHandler != null)
									ConnectedHandler(accountType);
							}
							break;
						}
						case NetConnectionStatus.Disconnected:
						{
							// This is the standard UTF8 string sent from the other side as the
							// "status" message when calling peer.Disconnect() on them
							string strReason = msg.ReadString();
							if (DisconnectedHandler != null)
								DisconnectedHandler(mbWasConnected ? DisconnectReason.Unknown : DisconnectReason.CouldNotConnect, strReason);
							break;
						}
						}
						break;
					}

					case NetIncomingMessageType.Data:
					{
						msg.ReadByte();
						break;
					}
				}

				// A handler or Disconnect may have set mClient to null; the loop then stops
				// without recycling.
				if (mClient != null)
					mClient.Recycle(msg);
				else
					break;
			}
		}
	}
}
