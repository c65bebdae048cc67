/*
 * Saves login details to a binary file and loads them back: username and password as
 * length-prefixed strings, the account type as one byte, then the RememberMe bool. Both methods
 * must keep the same field order.
 */
using System.IO;

namespace CraftStudioMasterCommon
{
	public class Authentication
	{
		public string Username = "";
		public string Password = "";
		public UserAccountType AccountType = UserAccountType.User;
		public bool RememberMe = false;

		#region File
		public void WriteToFile(string _strPath)
		{
			using (BinaryWriter writer = new BinaryWriter(File.Create(_strPath)))
			{
				writer.Write(Username);
				writer.Write(Password);
				writer.Write((byte)AccountType);
				writer.Write(RememberMe);
			}
		}

		// Throws FileNotFoundException when there is no such file
		public void ReadFromFile(string _strPath)
		{
			using (BinaryReader reader = new BinaryReader(File.OpenRead(_strPath)))
			{
				Username = reader.ReadString();
				Password = reader.ReadString();
				AccountType = (UserAccountType)reader.ReadByte();
				RememberMe = reader.ReadBoolean();
			}
		}
		#endregion
	}
}
