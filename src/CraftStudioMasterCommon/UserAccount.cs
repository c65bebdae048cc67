using System;
using System.Net;

namespace CraftStudioMasterCommon
{
	public static class UserAccount
	{
		// Calls back with the picture's bytes, or null when there is none; WebClient raises its
		// event through the caller's SynchronizationContext (the game thread in the launcher)
		public static void GetPicture(string _strUsername, Action<byte[]> _callback)
		{
			WebClient webClient = new WebClient();
			webClient.Proxy = null;
			webClient.DownloadDataCompleted += delegate(object _sender, DownloadDataCompletedEventArgs _e)
			{
				_callback((_e.Cancelled || _e.Error != null) ? null : _e.Result);
			};
			webClient.DownloadDataAsync(new Uri("http://launcher.example/users/" + Uri.EscapeDataString(_strUsername) + "/picture.png"));
		}
	}
}
