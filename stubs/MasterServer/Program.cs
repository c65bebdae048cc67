// MasterServer: a plain stand-in for the launcher's master server, written for this project.
// Usage: MasterServer [users file] [--protocol N] [--port N]  (defaults: users.txt beside it, 11, 4231)
using System;
using System.Collections.Generic;
using System.IO;
using Lidgren.Network;

namespace MasterServer
{
	enum UserAccountType : byte
	{
		User = 0, NotLogged = 1
	}

	static class Program
	{
		#region Main
		static void Main(string[] _args)
		{
			string strUsersPath = Path.Combine(AppContext.BaseDirectory, "users.txt");
			ushort uiProtocol = 11;
			int iPort = 4231;
			for (int i = 0; i < _args.Length; i++)
			{
				if (_args[i] == "--protocol")
					uiProtocol = ushort.Parse(_args[++i]);
				else if (_args[i] == "--port")
					iPort = int.Parse(_args[++i]);
				else
					strUsersPath = _args[i];
			}

			Dictionary<string, (string strPassword, UserAccountType accountType)> users = new Dictionary<string, (string, UserAccountType)>();
			foreach (string strLine in File.ReadAllLines(strUsersPath))
			{
				string[] fields = strLine.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (fields.Length == 3 && !fields[0].StartsWith("#"))
					users[fields[0]] = (fields[1], Enum.Parse<UserAccountType>(fields[2]));
			}

			NetServer server = new NetServer();
			server.Start(iPort);
			Log("Listening on UDP {0}, protocol {1}, {2} users from {3}", iPort, uiProtocol, users.Count, strUsersPath);

			while (true)
			{
				NetIncomingMessage msg = server.WaitMessage(1000);
				if (msg == null)
					continue;
				string strUsername = "", strPassword = "";
				try
				{
					strUsername = msg.ReadString();
					strPassword = msg.ReadString();
				}
				catch (Exception)
				{
				}

				(string strPassword, UserAccountType accountType) user;
				if (users.TryGetValue(strUsername, out user) && user.strPassword == strPassword)
				{
					NetOutgoingMessage hail = server.CreateMessage();
					hail.Write(uiProtocol);
					hail.Write((byte)user.accountType);
					server.Approve(msg.SenderEndPoint, hail);
					Log("{0} '{1}': approved, protocol {2}, {3}", msg.SenderEndPoint, strUsername, uiProtocol, user.accountType);
				}
				else
				{
					server.Deny(msg.SenderEndPoint, "Invalid username or password");
					Log("{0} '{1}': refused", msg.SenderEndPoint, strUsername);
				}
			}
		}
		#endregion

		static void Log(string _strFormat, params object[] _args)
		{
			Console.WriteLine(_strFormat, _args);
			Console.Out.Flush();
		}
	}
}
