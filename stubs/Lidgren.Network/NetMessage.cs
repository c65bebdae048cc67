// Lidgren.Network: a small replacement for the UDP networking library, written for this project. Enums, wire format, messages, resolving.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lidgren.Network
{
	#region Enums
	public enum NetPeerStatus
	{
		NotRunning, Running
	}

	public enum NetConnectionStatus
	{
		None, InitiatedConnect, Connected, Disconnected
	}

	public enum NetIncomingMessageType
	{
		StatusChanged, ConnectionApproval, Data
	}
	#endregion

	#region Wire format
	// A packet is one type byte, then its payload:
	// Connect [hail: the client's message] / Approve [hail: the server's message] / Deny [reason string] / Disconnect [reason string]
	static class NetWire
	{
		public const byte Connect = 1, Approve = 2, Deny = 3, Disconnect = 4;

		public static byte[] Packet(byte _uiType, byte[] _payload)
		{
			return [_uiType, .. _payload];
		}

		public static byte[] Packet(byte _uiType, string _strReason)
		{
			NetOutgoingMessage message = new NetOutgoingMessage();
			message.Write(_strReason);
			return Packet(_uiType, message.ToArray());
		}
	}
	#endregion

	#region Messages
	public class NetPeerConfiguration
	{
		public string AppIdentifier;

		public NetPeerConfiguration(string _strAppIdentifier)
		{
			AppIdentifier = _strAppIdentifier;
		}
	}

	public class NetConnection
	{
		public IPEndPoint RemoteEndPoint;
		public NetIncomingMessage RemoteHailMessage;
	}

	// Strings as BinaryWriter writes them (7-bit length + UTF-8), integers little-endian
	public class NetOutgoingMessage
	{
		BinaryWriter mWriter = new BinaryWriter(new MemoryStream());

		internal NetOutgoingMessage()
		{
		}

		public void Write(string _strValue)
		{
			mWriter.Write(_strValue);
		}

		public void Write(ushort _uiValue)
		{
			mWriter.Write(_uiValue);
		}

		public void Write(byte _uiValue)
		{
			mWriter.Write(_uiValue);
		}

		internal byte[] ToArray()
		{
			return ((MemoryStream)mWriter.BaseStream).ToArray();
		}
	}

	public class NetIncomingMessage
	{
		BinaryReader mReader;
		public NetIncomingMessageType MessageType;
		public IPEndPoint SenderEndPoint;
		public NetConnection SenderConnection;

		internal NetIncomingMessage(NetIncomingMessageType _type, byte[] _data, IPEndPoint _sender)
		{
			MessageType = _type;
			SenderEndPoint = _sender;
			mReader = new BinaryReader(new MemoryStream(_data));
		}

		public byte ReadByte()
		{
			return mReader.ReadByte();
		}

		public ushort ReadUInt16()
		{
			return mReader.ReadUInt16();
		}

		public string ReadString()
		{
			return mReader.ReadString();
		}
	}
	#endregion

	#region Resolve
	public static class NetUtility
	{
		// Resolves off the calling thread, calls back on the caller's SynchronizationContext if any.
		// A name without an IPv4 address gives null (the socket is IPv4), any other failure the error callback.
		public static void ResolveAsync(string _strHost, int _iPort, Action<IPEndPoint> _callback, Action<Exception> _errorCallback)
		{
			SynchronizationContext context = SynchronizationContext.Current;
			ThreadPool.QueueUserWorkItem(_state =>
			{
				Action done;
				try
				{
					IPAddress address;
					if (!IPAddress.TryParse(_strHost, out address))
					{
						IPAddress[] addresses = Dns.GetHostAddresses(_strHost);
						address = Array.Find(addresses, _a => _a.AddressFamily == AddressFamily.InterNetwork);
					}
					IPEndPoint endPoint = address == null ? null : new IPEndPoint(address, _iPort);
					done = () => _callback(endPoint);
				}
				catch (SocketException e) when (e.SocketErrorCode == SocketError.HostNotFound || e.SocketErrorCode == SocketError.NoData)
				{
					done = () => _callback(null);
				}
				catch (Exception e)
				{
					done = () => _errorCallback(e);
				}
				if (context != null)
					context.Post(_s => done(), null);
				else
					done();
			});
		}
	}
	#endregion
}
