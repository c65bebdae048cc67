/*
 * Drives the launcher through its startup, login, update and launch jobs. Each test hands a
 * delegate to Launcher.Run, so the test body runs on the shared game thread against a fresh
 * temporary home. A test sets up disk state such as installed packages or old config folders, may
 * start the master server process and the web server, and calls Start. It then clicks and types
 * into the UI and pumps frames with RunUntil until a popup, a page or the exit appears. Results
 * are read back from files written by the client and opener scripts, from the web server's request
 * log, and from private fields read by reflection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CraftStudioMasterCommon;
using Lidgren.Network;
using NuclearWinter.UI;
using Xunit;

namespace CraftStudioLauncher.Tests
{
	// One test a job of the launcher, through its own code as the program joins it
	public class JobTests
	{
		#region Start
		[Fact]
		public void Start_UpgradesOlderDataAndClearsForgottenCredentials()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				// Data in the old ~/.config/CraftStudio location is expected to move into
				// DataPath: ClientApp becomes CraftStudioClient, the runtime folder is dropped,
				// and Login.cfg is converted to Auth.cfg.
				string strOldData = Path.Combine(launcher.Home, ".config", "CraftStudio");
				Directory.CreateDirectory(Path.Combine(strOldData, "ClientApp"));
				// Only the parent of DataPath is created here, so DataPath itself must come from
				// the upgrade.
				Directory.CreateDirectory(Path.GetDirectoryName(launcher.DataPath));
				Launcher.InstallPackage(Path.Combine(strOldData, "CraftStudioRuntime"), "CraftStudioRuntime");
				// Login.cfg holds two BinaryWriter length-prefixed strings, the username and then
				// the password.
				using (BinaryWriter writer = new BinaryWriter(File.Create(Path.Combine(strOldData, "Login.cfg"))))
				{
					writer.Write("demo");
					writer.Write("demo123");
				}

				launcher.Start();

				Assert.False(Directory.Exists(strOldData));
				Assert.True(Directory.Exists(Path.Combine(launcher.DataPath, "CraftStudioClient")));
				Assert.False(Directory.Exists(Path.Combine(launcher.DataPath, "ClientApp")));
				Assert.False(Directory.Exists(Path.Combine(launcher.DataPath, "CraftStudioRuntime")));
				Assert.False(File.Exists(Path.Combine(launcher.DataPath, "Login.cfg")));
				// The converted Auth.cfg keeps the username and password but has RememberMe false.
				// Because of that, the game's authentication and the username box start empty.
				Authentication saved = new Authentication();
				saved.ReadFromFile(Path.Combine(launcher.DataPath, "Auth.cfg"));
				Assert.Equal(("demo", "demo123", false), (saved.Username, saved.Password, saved.RememberMe));
				Assert.Equal("", launcher.Game.Authentication.Username);
				Assert.True(launcher.OnLoginPage);
				Assert.Equal("", launcher.Get<EditBox>("mUsernameEditBox").Text);
			});
		}

		[Fact]
		public void StartWithArguments_HandsThemToTheInstalledClient()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				string strClientPath = Path.Combine(launcher.DataPath, "CraftStudioClient");
				Launcher.InstallPackage(strClientPath, "CraftStudioClient");

				// Calls the launcher assembly's entry point directly with a command line. The
				// client script writes each argument on its own line, so after trimming the result
				// is "--open\nMy Project".
				typeof(CraftStudioLauncher).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--open", "My Project" } });

				Assert.Equal("--open\nMy Project", Launcher.WaitForFile(Path.Combine(strClientPath, "args.txt")));
			});
		}
		#endregion

		#region Log in
		[Fact]
		public void LogIn_RightPassword_ChecksForUpdatesWithTheAccountTypeSent()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				launcher.StartMasterServer();
				launcher.Start();

				// The typed "de-m.o" must end up as "demo", so the dash and the dot are dropped
				// from the username before it is used.
				launcher.LogIn("de-m.o", "demo123");

				Assert.Equal("demo", launcher.Game.Authentication.Username);
				// AccountType is set only when the server replies, so frames are pumped until it
				// reads User.
				Assert.True(launcher.RunUntil(() => launcher.Game.Authentication.AccountType == UserAccountType.User));
				Assert.True(launcher.OnConnectingPage);
				Assert.Equal("Checking for updates...", launcher.Status);
			});
		}

		[Fact]
		public void LogIn_Protocol10_IsTakenAs11()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				// The master server announces protocol 10 against the launcher's 11. Login must
				// still complete with no popup, unlike the protocol 12 case further down.
				launcher.StartMasterServer(10);
				launcher.Start();

				launcher.LogIn("demo", "demo123");

				Assert.True(launcher.RunUntil(() => launcher.Game.Authentication.AccountType == UserAccountType.User));
				Assert.Null(launcher.Popup);
			});
		}

		[Fact]
		public void LogIn_WrongPassword_ShowsTheErrorPopup()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				launcher.StartMasterServer();
				launcher.Start();

				// A rejected password shows a popup and leaves the account NotLogged, and Close
				// returns to the login page.
				launcher.LogIn("demo", "wrong");

				Assert.True(launcher.RunUntil(() => launcher.Popup != null));
				Assert.Equal(UserAccountType.NotLogged, launcher.Game.Authentication.AccountType);
				launcher.Click(launcher.Button("Close"));
				Assert.True(launcher.OnLoginPage);
			});
		}

		[Fact]
		public void LogIn_EmptyUsername_DoesNothing()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				launcher.Start();

				// The username box is empty, so clicking Login must not start the MasterClient.
				// One extra frame gives any deferred action a chance to run first.
				launcher.Click(launcher.Button("Login"));
				launcher.Game.RunOneFrame();

				Assert.True(launcher.OnLoginPage);
				Assert.Equal(NetPeerStatus.NotRunning, launcher.Get<MasterClient>("mMasterClient").Status);
			});
		}

		[Fact]
		public void LogIn_BadHostName_GivesInvalidHostname()
		{
			// Uses MasterClient directly, without the game. DisconnectedHandler runs on the
			// client's side, so the ManualResetEventSlim hands completion back to this thread.
			MasterClient client = new MasterClient();
			string strMessage = null;
			ManualResetEventSlim done = new ManualResetEventSlim();
			client.DisconnectedHandler = delegate(MasterClient.DisconnectReason _reason, string _strMessage)
			{
				strMessage = _reason + ": " + _strMessage;
				done.Set();
			};

			// The reserved .invalid top-level domain never resolves, so the connection fails at
			// name lookup.
			client.Connect("demo", "demo123", "nosuchhost.invalid", 4231);

			Assert.True(done.Wait(20000));
			// The message is the DisconnectReason name, a colon and a space, then the text.
			Assert.Equal("CouldNotConnect: Invalid hostname", strMessage);
			client.Disconnect();
		}
		#endregion

		#region Remember me, user picture, create account
		[Fact]
		public void RememberMe_KeepsCredentialsToTheNextStart()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				launcher.Start();
				// No master server runs here, so login never finishes. The remembered credentials
				// must therefore be saved as soon as Login is clicked.
				launcher.LogIn("demo", "demo123", true);

				// Restart disposes the game and builds a new one over the same HOME, so only what
				// reached disk survives.
				launcher.Restart();

				Assert.Equal("demo", launcher.Get<EditBox>("mUsernameEditBox").Text);
				Assert.Equal("demo123", launcher.Get<EditBox>("mPasswordEditBox").Text);
				// Find with an always-true match returns the first CheckBox it meets, the same one
				// LogIn ticked.
				Assert.Equal(CheckBoxState.Checked, launcher.Find<CheckBox>(_c => true).CheckState);
			});
		}

		[Fact]
		public void UserPicture_ShownOnLeavingTheUsernameField()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				launcher.StartWebServer();
				launcher.Start();
				// A 3x3 PNG is served as demo's picture so the loaded texture can be recognised by
				// its width of 3.
				MemoryStream png = new MemoryStream();
				new Microsoft.Xna.Framework.Graphics.Texture2D(launcher.Game.GraphicsDevice, 3, 3).SaveAsPng(png, 3, 3);
				launcher.WriteWebFile("users/demo/picture.png", png.ToArray());
				Image picture = launcher.Get<Image>("mUserPictureImage");

				launcher.Type("demo");
				// Tab leaves the username field, which is what triggers the picture request.
				launcher.Screen.OnKeyPress(Microsoft.Xna.Framework.Input.Keys.Tab);
				Assert.True(launcher.RunUntil(() => picture.Texture.Width == 3));

				// For a user with no picture on the server, the default picture must show at once.
				// It must still show after a second of frames, so no late reply may replace it.
				launcher.Click(launcher.Get<EditBox>("mUsernameEditBox"));
				launcher.Type("nobody");
				launcher.Screen.OnKeyPress(Microsoft.Xna.Framework.Input.Keys.Tab);
				Assert.Same(launcher.Get<object>("mDefaultUserPicture"), picture.Texture);
				// A condition that is never true makes RunUntil simply pump frames for 1000 ms.
				launcher.RunUntil(() => false, 1000);
				Assert.Same(launcher.Get<object>("mDefaultUserPicture"), picture.Texture);
			});
		}

		[Fact]
		public void CreateAccount_OpensTheSignupPage()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				launcher.Start();

				// The xdg-open script on PATH appends its argument to OpenedFile, so the signup
				// address the launcher opens can be read back.
				launcher.Click(launcher.Find<Label>(_l => _l.Text == "Create account"));

				Assert.Equal("http://launcher.example/signup", Launcher.WaitForFile(launcher.OpenedFile));
			});
		}
		#endregion

		#region Update and launch
		// builds.json and the zips of the client, the XNA runtime and the server, as the launcher asks for them
		static void ServePackages(Launcher _launcher)
		{
			// Every package is served at Launcher.Version, the version of the installed
			// executables, so anything placed by InstallPackage counts as current. webRuntime
			// matches the "7" that InstallRuntimes writes.
			string strVersion = Launcher.Version;
			_launcher.WriteWebFile("builds.json", System.Text.Encoding.UTF8.GetBytes(
				"{\"client\":\"" + strVersion + "\",\"xnaRuntime\":\"" + strVersion + "\",\"fnaRuntime\":\"" + strVersion + "\",\"webRuntime\":\"7\",\"server\":\"" + strVersion + "\"}"));
			foreach (string strPackage in new[] { "CraftStudioClient/", "CraftStudioRuntime/XNA/", "CraftStudioServer/" })
			{
				// "CraftStudioRuntime/XNA/" gives the name CraftStudioRuntime, served as
				// files/CraftStudioRuntime/XNA/CraftStudioRuntime<version>.zip.
				string strName = strPackage.Substring(0, strPackage.IndexOf('/'));
				string strSource = Path.Combine(_launcher.Home, "zip", strName + strVersion);
				Launcher.InstallPackage(strSource, strName);
				// includeBaseDirectory is true, so the zip's entries sit under a folder named
				// after the package and version.
				ZipFile.CreateFromDirectory(strSource, strSource + ".zip", CompressionLevel.Fastest, true);
				_launcher.WriteWebFile("files/" + strPackage + strName + strVersion + ".zip", File.ReadAllBytes(strSource + ".zip"));
				// Deletes the whole Home/zip folder, zip included, once its bytes have been copied
				// into WebRoot.
				Directory.Delete(Path.GetDirectoryName(strSource), true);
			}
		}

		/// <summary>
		/// Every caller passes Web, because version.txt can only be written into an existing Web
		/// folder.
		/// </summary>
		static void InstallRuntimes(Launcher _launcher, params string[] _aPlatforms)
		{
			foreach (string strPlatform in _aPlatforms)
				Launcher.InstallPackage(Path.Combine(_launcher.DataPath, "CraftStudioRuntime", strPlatform), "CraftStudioRuntime");
			File.WriteAllText(Path.Combine(_launcher.DataPath, "CraftStudioRuntime", "Web", "version.txt"), "7");
		}

		[Fact]
		public void Update_InstallsOutdatedPackagesKeepsProjectsAndStartsTheClient()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				// The XNA runtime, the client and the server are missing, so an update is offered.
				// Afterwards the client must start with no arguments and the project folder must
				// be kept.
				InstallRuntimes(launcher, "FNA", "Web");
				Directory.CreateDirectory(Path.Combine(launcher.DataPath, "CraftStudioServer", "Projects", "Game"));
				ServePackages(launcher);
				launcher.StartMasterServer();
				launcher.StartWebServer();
				launcher.Start();

				launcher.LogIn("demo", "demo123");
				Assert.True(launcher.RunUntil(() => launcher.Popup != null));
				launcher.Click(launcher.Button("Download update"));
				Assert.True(launcher.RunUntil(() => launcher.Exited));

				Assert.Equal("", Launcher.WaitForFile(Path.Combine(launcher.DataPath, "CraftStudioClient", "args.txt")));
				Assert.True(File.Exists(Path.Combine(launcher.DataPath, "CraftStudioRuntime", "XNA", "CraftStudioRuntime.exe")));
				Assert.True(File.Exists(Path.Combine(launcher.DataPath, "CraftStudioServer", "CraftStudioServer.exe")));
				Assert.True(Directory.Exists(Path.Combine(launcher.DataPath, "CraftStudioServer", "Projects", "Game")));
			});
		}

		[Fact]
		public void Update_NothingDownloadedWhenAllVersionsMatch()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				// Everything is installed at the served versions, so no popup appears. Only
				// builds.json may be requested.
				InstallRuntimes(launcher, "XNA", "FNA", "Web");
				Launcher.InstallPackage(Path.Combine(launcher.DataPath, "CraftStudioClient"), "CraftStudioClient");
				Launcher.InstallPackage(Path.Combine(launcher.DataPath, "CraftStudioServer"), "CraftStudioServer");
				ServePackages(launcher);
				launcher.StartMasterServer();
				launcher.StartWebServer();
				launcher.Start();

				launcher.LogIn("demo", "demo123");

				Assert.True(launcher.RunUntil(() => launcher.Exited));
				Assert.Equal("", Launcher.WaitForFile(Path.Combine(launcher.DataPath, "CraftStudioClient", "args.txt")));
				Assert.Contains("/builds.json", launcher.WebLog);
				Assert.DoesNotContain("/files/", launcher.WebLog);
			});
		}

		[Fact]
		public void Update_InvalidBuildsJson_ShowsTheErrorPopup()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				// A lone "<" is not valid JSON, so the update check fails with a popup.
				launcher.WriteWebFile("builds.json", new byte[] { (byte)'<' });
				launcher.StartMasterServer();
				launcher.StartWebServer();
				launcher.Start();

				launcher.LogIn("demo", "demo123");

				Assert.True(launcher.RunUntil(() => launcher.Popup != null));
				launcher.Click(launcher.Button("Close"));
				Assert.True(launcher.OnLoginPage);
			});
		}

		[Fact]
		public void Update_ServerUpdateNotNow_StartsTheClientWithoutIt()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				InstallRuntimes(launcher, "XNA", "FNA", "Web");
				Launcher.InstallPackage(Path.Combine(launcher.DataPath, "CraftStudioClient"), "CraftStudioClient");
				// The server folder has no executable, so only the server is outdated. "Not now"
				// skips the download, and the client still starts.
				Directory.CreateDirectory(Path.Combine(launcher.DataPath, "CraftStudioServer"));
				ServePackages(launcher);
				launcher.StartMasterServer();
				launcher.StartWebServer();
				launcher.Start();

				launcher.LogIn("demo", "demo123");
				Assert.True(launcher.RunUntil(() => launcher.Popup != null));
				launcher.Click(launcher.Button("Not now"));

				Assert.True(launcher.RunUntil(() => launcher.Exited));
				Assert.DoesNotContain("/files/", launcher.WebLog);
			});
		}

		[Fact]
		public void Update_OldServerNotDeleted_PutsItsProjectsBack()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				InstallRuntimes(launcher, "XNA", "FNA", "Web");
				Launcher.InstallPackage(Path.Combine(launcher.DataPath, "CraftStudioClient"), "CraftStudioClient");
				string strServerPath = Path.Combine(launcher.DataPath, "CraftStudioServer");
				Directory.CreateDirectory(Path.Combine(strServerPath, "Projects", "Game"));
				// A file that even root can't delete
				string strLocked = Path.Combine(strServerPath, "Locked");
				File.WriteAllText(strLocked, "");
				// Marks the file immutable, so the old server folder cannot be removed during the
				// update.
				System.Diagnostics.Process.Start("chattr", "+i " + strLocked).WaitForExit();
				ServePackages(launcher);
				launcher.StartMasterServer();
				launcher.StartWebServer();
				launcher.Start();

				try
				{
					launcher.LogIn("demo", "demo123");
					Assert.True(launcher.RunUntil(() => launcher.Popup != null));
					launcher.Click(launcher.Button("Download update"));
					// The failure is written to the error box, and ErrorBoxWriter turns that into
					// an XunitException thrown out of a frame inside RunUntil.
					Assert.Throws<Xunit.Sdk.XunitException>(() => launcher.RunUntil(() => launcher.Exited));
				}
				finally
				{
					// The flag is cleared in finally so it does not outlive the test even if an
					// assertion fails.
					System.Diagnostics.Process.Start("chattr", "-i " + strLocked).WaitForExit();
				}
				// Even though the update failed, the projects must be back in the server folder.
				Assert.True(Directory.Exists(Path.Combine(strServerPath, "Projects", "Game")));
			});
		}

		[Fact]
		public void StartAnyway_WithoutMasterServer_StartsTheClientOffline()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				Launcher.InstallPackage(Path.Combine(launcher.DataPath, "CraftStudioClient"), "CraftStudioClient");
				launcher.Start();

				launcher.LogIn("demo", "demo123");
				// With no master server, the popup appears only after the connection gives up, so
				// the wait is 15 s.
				Assert.True(launcher.RunUntil(() => launcher.Popup != null, 15000));
				launcher.Click(launcher.Button("Start anyway"));

				Assert.Equal("--start-offline", Launcher.WaitForFile(Path.Combine(launcher.DataPath, "CraftStudioClient", "args.txt")));
				Assert.True(launcher.RunUntil(() => launcher.Exited));
			});
		}

		[Fact]
		public void LauncherUpdate_OnProtocolMismatch_OpensTheDownloadedInstaller()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				// Protocol 12 is newer than the launcher's own. The offered update downloads the
				// Linux .deb, opens it through xdg-open and exits, and the opened file's bytes
				// must match the served ones.
				launcher.WriteWebFile("files/Linux/CraftStudio.deb", new byte[] { 1, 2, 3 });
				launcher.StartMasterServer(12);
				launcher.StartWebServer();
				launcher.Start();

				launcher.LogIn("demo", "demo123");
				Assert.True(launcher.RunUntil(() => launcher.Popup != null));
				launcher.Click(launcher.Button("Install update"));

				Assert.True(launcher.RunUntil(() => launcher.Exited));
				string strInstaller = Launcher.WaitForFile(launcher.OpenedFile);
				Assert.EndsWith(".deb", strInstaller);
				Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(strInstaller));
			});
		}

		[Fact]
		public void Cancel_WhileConnecting_GoesBackToTheLoginPage()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				launcher.Start();
				launcher.LogIn("demo", "demo123");
				// With no master server the connection stays pending, so one frame is enough to
				// reach the connecting page.
				launcher.Game.RunOneFrame();
				Assert.True(launcher.OnConnectingPage);

				launcher.Click(launcher.Button("Cancel"));

				Assert.True(launcher.OnLoginPage);
				Assert.Equal(NetPeerStatus.NotRunning, launcher.Get<MasterClient>("mMasterClient").Status);
			});
		}

		[Fact]
		public void Cancel_WhileCheckingForUpdates_StartsNoUpdate()
		{
			Launcher.Run(delegate(Launcher launcher)
			{
				// A web host that answers builds.json after Cancel, and nothing else
				using (TcpListener web = new TcpListener(IPAddress.Loopback, 80))
				{
					// ReuseAddress lets port 80 be bound while sockets from an earlier web server
					// may still linger on it.
					web.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
					web.Start();
					launcher.StartMasterServer();
					launcher.Start();
					launcher.LogIn("demo", "demo123");
					TcpClient request;
					// Each accepted connection's request line is read, pumping frames while
					// waiting, until one asks for /builds.json. Other connections are left
					// unanswered.
					do
					{
						Task<TcpClient> accept = web.AcceptTcpClientAsync();
						Assert.True(launcher.RunUntil(() => accept.IsCompleted));
						request = accept.Result;
					}
					while (!new StreamReader(request.GetStream()).ReadLine().Contains("/builds.json"));

					// Cancel is clicked first, and only then is the invalid "<" body sent. Without
					// the cancel this body would raise the error popup, so no popup within 2 s
					// shows the check was dropped.
					launcher.Click(launcher.Button("Cancel"));
					request.GetStream().Write(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 1\r\n\r\n<"));

					Assert.False(launcher.RunUntil(() => launcher.Popup != null, 2000));
					Assert.True(launcher.OnLoginPage);
				}
			});
		}
		#endregion
	}
}
