namespace CraftStudioMasterCommon
{
	// Sent by the master server as one byte after the protocol version
	public enum UserAccountType : byte
	{
		User,
		NotLogged
	}
}
