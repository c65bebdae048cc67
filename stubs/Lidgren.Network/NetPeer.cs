// Lidgren.Network: a small replacement for the UDP networking library, written for this project. Peers over a real UDP socket.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lidgren.Network
{
	#region NetPeer
	public abstract class NetPeer
	{
		protected Socket mSocket;
		volatile NetPeerStatus mStatus = NetPeerStatus.NotRunning;
		protected BlockingCollection<NetIncomingMessage> mQueue = new BlockingCollection<NetIncomingMessage>();

		public NetPeerStatus Status => mStatus;

		protected void Open(IPEndPoint _localEndPoint)
		{
			mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			mSocket.Bind(_localEndPoint);
			mStatus = NetPeerStatus.Running;
			new Thread(ReceiveLoop) { IsBackground = true }.Start();
		}

		protected void Close()
		{
			mStatus = NetPeerStatus.NotRunning;
			mSocket.Close();
		}

		void ReceiveLoop()
		{
			byte[] buffer = new byte[65536];
			while (mStatus == NetPeerStatus.Running)
			{
				EndPoint sender = new IPEndPoint(IPAddress.Any, 0);
				try
				{
					int iCount = mSocket.ReceiveFrom(buffer, ref sender);
					if (iCount > 0)
						OnPacket(buffer[0], buffer[1..iCount], (IPEndPoint)sender);
				}
				catch (Exception)
				{
					// Closed by Shutdown, a stray ICMP error or a bad packet: the loop's condition decides
				}
			}
		}

		protected abstract void OnPacket(byte _uiType, byte[] _payload, IPEndPoint _sender);

		public NetOutgoingMessage CreateMessage()
		{
			return new NetOutgoingMessage();
		}

		public NetIncomingMessage ReadMessage()
		{
			return WaitMessage(0);
		}

		public NetIncomingMessage WaitMessage(int _iMaxMilliseconds)
		{
			NetIncomingMessage message;
			return mQueue.TryTake(out message, _iMaxMilliseconds) ? message : null;
		}

		/// <summary>
		/// Does nothing in this stub, whereas Lidgren returns the message to its pool so its
		/// storage can be reused.
		/// </summary>
		public void Recycle(NetIncomingMessage _message)
		{
		}
	}
	#endregion

	#region NetClient
	public class NetClient : NetPeer
	{
		NetConnection mConnection;
		volatile NetConnectionStatus mConnectionStatus;
		object mLock = new object();

		/// <summary>
		/// The configuration, and with it the app identifier, is ignored here; Lidgren's handshake
		/// refuses a peer whose app identifier differs.
		/// </summary>
		public NetClient(NetPeerConfiguration _config)
		{
		}

		public void Start()
		{
			Open(new IPEndPoint(IPAddress.Any, 0));
		}

		// Sends the hail every 500 ms until the server answers or 5 seconds pass
		public void Connect(IPEndPoint _endPoint, NetOutgoingMessage _hail)
		{
			mConnection = new NetConnection();
			mConnection.RemoteEndPoint = _endPoint;
			mConnectionStatus = NetConnectionStatus.InitiatedConnect;
			byte[] packet = NetWire.Packet(NetWire.Connect, _hail.ToArray());
			new Thread(() =>
			{
				string strReason = "No response from remote host";
				for (int i = 0; i < 10 && mConnectionStatus == NetConnectionStatus.InitiatedConnect; i++)
				{
					try
					{
						mSocket.SendTo(packet, _endPoint);
					}
					catch (Exception e)
					{
						strReason = e.Message;
						break;
					}
					Thread.Sleep(500);
				}
				lock (mLock)
				{
					if (mConnectionStatus == NetConnectionStatus.InitiatedConnect)
						SetStatus(NetConnectionStatus.Disconnected, strReason, null);
				}
			}) { IsBackground = true }.Start();
		}

		protected override void OnPacket(byte _uiType, byte[] _payload, IPEndPoint _sender)
		{
			NetIncomingMessage payload = new NetIncomingMessage(NetIncomingMessageType.Data, _payload, _sender);
			if (!_sender.Equals(mConnection?.RemoteEndPoint))
				return;
			if (_uiType == NetWire.Approve)
				SetStatus(NetConnectionStatus.Connected, null, payload);
			else if (_uiType == NetWire.Deny || _uiType == NetWire.Disconnect)
				SetStatus(NetConnectionStatus.Disconnected, payload.ReadString(), null);
		}

		// StatusChanged: the status byte, then the reason when disconnected
		void SetStatus(NetConnectionStatus _status, string _strReason, NetIncomingMessage _hail)
		{
			lock (mLock)
			{
				if (mConnectionStatus == _status || mConnectionStatus == NetConnectionStatus.Disconnected)
					return;
				mConnectionStatus = _status;
				if (_hail != null)
					mConnection.RemoteHailMessage = _hail;
			}
			NetOutgoingMessage message = CreateMessage();
			message.Write((byte)_status);
			if (_strReason != null)
				message.Write(_strReason);
			mQueue.Add(new NetIncomingMessage(NetIncomingMessageType.StatusChanged, message.ToArray(), mConnection.RemoteEndPoint) { SenderConnection = mConnection });
		}

		public void Shutdown(string _strReason)
		{
			if (Status != NetPeerStatus.Running)
				return;
			lock (mLock)
			{
				if (mConnectionStatus == NetConnectionStatus.Connected)
					mSocket.SendTo(NetWire.Packet(NetWire.Disconnect, _strReason), mConnection.RemoteEndPoint);
				mConnectionStatus = NetConnectionStatus.Disconnected;
			}
			Close();
		}
	}
	#endregion

	#region NetServer
	// Each Connect comes as a ConnectionApproval message (SenderEndPoint, hail) to Approve or Deny
	public class NetServer : NetPeer
	{
		public void Start(int _iPort)
		{
			// Binds to loopback only in this stub, where Lidgren binds the configuration's local
			// address, which is any address by default.
			Open(new IPEndPoint(IPAddress.Loopback, _iPort));
		}

		protected override void OnPacket(byte _uiType, byte[] _payload, IPEndPoint _sender)
		{
			// Every connect request is queued for approval here; Lidgren queues it only when
			// ConnectionApproval is enabled in the configuration, and otherwise accepts the
			// connection itself.
			if (_uiType == NetWire.Connect)
				mQueue.Add(new NetIncomingMessage(NetIncomingMessageType.ConnectionApproval, _payload, _sender));
		}

		public void Approve(IPEndPoint _endPoint, NetOutgoingMessage _hail)
		{
			mSocket.SendTo(NetWire.Packet(NetWire.Approve, _hail.ToArray()), _endPoint);
		}

		public void Deny(IPEndPoint _endPoint, string _strReason)
		{
			mSocket.SendTo(NetWire.Packet(NetWire.Deny, _strReason), _endPoint);
		}
	}
	#endregion
}
