/*
 * Builds the launcher's main menu, swapping a login page and a connecting page inside one content
 * group, and drives login, update checks, downloads and launch. DoLogin stores credentials, shows
 * the connecting page and starts the master client, which Update pumps every frame. Once
 * connected, the latest package versions are fetched as JSON. LaunchOrUpdate compares them with
 * the versions read locally at construction and downloads client, then runtimes, then server; each
 * completion handler installs its archive, records the new local version and calls LaunchOrUpdate
 * again until nothing differs and the client is started. Failures show an error and return to the
 * login page.
 */
using System;
using System.Collections.Generic;
using System.Text;
using NuclearWinter.UI;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.i18n;
using CraftStudioMasterCommon;
using CraftStudioLauncher.i18n;
using System.IO;
using System.Net;
using System.Diagnostics;
using System.Threading;
using Ionic.Zip;
using System.Reflection;
using Newtonsoft.Json;

namespace CraftStudioLauncher
{
	class MainMenuManager : MenuManager<CraftStudioLauncher>
	{
		#region Private classes
		/// <summary>
		/// Shape of the JSON version document; each property name maps one JSON key to the latest
		/// version of one package.
		/// </summary>
		private class CraftStudioPackagesInfo
		{
			[JsonProperty(PropertyName="client")]
			public string ClientVersion;

			[JsonProperty(PropertyName="xnaRuntime")]
			public string XnaRuntimeVersion;

			[JsonProperty(PropertyName="fnaRuntime")]
			public string FnaRuntimeVersion;

			[JsonProperty(PropertyName="webRuntime")]
			public string WebRuntimeVersion;

			[JsonProperty(PropertyName="server")]
			public string ServerVersion;
		}
		#endregion

		#region Member variables
		/// <summary>
		/// Local versions are read once in the constructor and updated after each successful
		/// install; an empty string means the package could not be read, so it differs from any
		/// non-empty latest version.
		/// </summary>
		private string mstrLocalClientVersion;
		private string mstrLocalServerVersion;
		/// <summary>
		/// Keyed "XNA", "FNA" and "Web"; LaunchOrUpdate iterates these keys and indexes the latest
		/// dictionary with them, so both must hold the same keys.
		/// </summary>
		private Dictionary<string, string> mstrLocalRuntimeVersions = new Dictionary<string, string>();
		private string mstrLatestClientVersion;
		private string mstrLatestServerVersion;
		private Dictionary<string, string> mstrLatestRuntimeVersions = new Dictionary<string, string>();

		private Group mContentGroup;
		private Group mLoginPage;
		private Texture2D mDefaultUserPicture;
		private Image mUserPictureImage;
		/// <summary>
		/// Remembers which name the last picture request was for, so a slow reply for an earlier
		/// name is discarded and retyping the same name does not refetch.
		/// </summary>
		private string mstrLastRequestedPictureUsername = "";
		private EditBox mUsernameEditBox;
		private EditBox mPasswordEditBox;
		private Group mConnectingPage;
		private Label mConnectionStatusLabel;
		private Button mCancelButton;

		private MasterClient mMasterClient;
		/// <summary>
		/// The one file download in flight; its completion handler sets this back to null, and the
		/// cancel button only cancels it while it is still busy.
		/// </summary>
		private WebClient mWebClient;
		/// <summary>
		/// Separate client for the small version request so it can be cancelled on its own; a new
		/// request cancels and replaces any previous one.
		/// </summary>
		private WebClient mLatestPackageVersionsClient;
		#endregion

		#region Constructor
		public MainMenuManager(CraftStudioLauncher _game)
		:	base(_game, _game.UIStyle, _game.Content)
		{
			// GetVersion yields "" for a missing or unreadable executable, which later forces a
			// download of that package.
			mstrLocalClientVersion = GetVersion(Path.Combine(Game.ClientPath, "CraftStudioClient.exe"));
			mstrLocalServerVersion = GetVersion(Path.Combine(Game.ServerPath, "CraftStudioServer.exe"));

			mstrLocalRuntimeVersions["XNA"] = GetVersion(Path.Combine(Game.RuntimePath, "XNA", "CraftStudioRuntime.exe"));
			mstrLocalRuntimeVersions["FNA"] = GetVersion(Path.Combine(Game.RuntimePath, "FNA", "CraftStudioRuntime.exe"));
			try
			{
				// The web runtime has no executable, so its version is the full text of this file,
				// compared exactly as read.
				mstrLocalRuntimeVersions["Web"] = File.ReadAllText(Path.Combine(Game.RuntimePath, "Web", "version.txt"));
			}
			catch
			{
				mstrLocalRuntimeVersions["Web"] = "";
			}

			mMasterClient = new MasterClient();

			Panel shadowPanel = new Panel(MenuScreen, Content.Load<Texture2D>("Sprites/Panels/ShadowPanel"), 50);
			// The shadow panel's margins are 25 pixels smaller than the main panel's on every side
			// (170 vs 195, 135 vs 160, 65 vs 90), so it extends 25 pixels beyond it all around.
			shadowPanel.AnchoredRect = AnchoredRect.CreateFull(170, 135, 170, 65);
			MenuScreen.Root.AddChild(shadowPanel);

			Panel panel = new Panel(MenuScreen, MenuScreen.Style.Panel, MenuScreen.Style.PanelCornerSize);
			panel.AnchoredRect = AnchoredRect.CreateFull(195, 160, 195, 90);
			MenuScreen.Root.AddChild(panel);

			Image logoImage = new Image(MenuScreen, Content.Load<Texture2D>("Sprites/CraftStudioLogo"), false);
			logoImage.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 60, 0, logoImage.ContentHeight);
			MenuScreen.Root.AddChild(logoImage);

			mContentGroup = new Group(MenuScreen);
			mContentGroup.AnchoredRect = AnchoredRect.CreateFull(140, 100, 140, 60);
			MenuScreen.Root.AddChild(mContentGroup);


			// ToString(3) keeps major, minor and build, e.g. 1.4.2 from 1.4.2.0.
			string strLauncherVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
			Label creditsLabel = new Label(MenuScreen, string.Format("© Norrefen Labs 2012-2015 — Launcher v{0}", strLauncherVersion), Anchor.Start, Color.Black * 0.375f);
			creditsLabel.Font = MenuScreen.Style.SmallFont;
			creditsLabel.AnchoredRect = AnchoredRect.CreateBottomAnchored(0, 20, 0, 20);
			MenuScreen.Root.AddChild(creditsLabel);

			#region Login page
			mLoginPage = new Group(MenuScreen);

			Panel userPicturePanel = new Panel(MenuScreen, Content.Load<Texture2D>("Sprites/Panels/ToolPanel"), 10);
			userPicturePanel.Padding = new Box(6);
			userPicturePanel.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(70, 150, 84, 84);
			mLoginPage.AddChild(userPicturePanel);

			mDefaultUserPicture = Content.Load<Texture2D>("Sprites/UserPictures/Default");
			mUserPictureImage = new Image(MenuScreen, mDefaultUserPicture, false);
			mUserPictureImage.Stretch = true;
			userPicturePanel.AddChild(mUserPictureImage);

			BoxGroup loginBoxGroup = new BoxGroup(MenuScreen, Orientation.Vertical, 2, Anchor.Start);
			// Height is 2 * 60 + 6 = 126 pixels.
			loginBoxGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(70, 150, 70, 2 * 60 + 6);
			mLoginPage.AddChild(loginBoxGroup);

			mUsernameEditBox = new EditBox(MenuScreen, Game.Authentication.Username, null);
			mUsernameEditBox.AnchoredRect = AnchoredRect.CreateFull(86, 0, 0, 0);
			loginBoxGroup.AddChild(mUsernameEditBox, true);
			mUsernameEditBox.TextColor = MenuScreen.Style.DefaultTextColor;
			mUsernameEditBox.PlaceholderText = Strings.Username;
			// Returns true only for ASCII letters, digits and '@'.
			mUsernameEditBox.TextEnteredHandler = delegate(char _char)
			{
				return (
						((_char >= 'a') && (_char <= 'z'))
					||	((_char >= 'A') && (_char <= 'Z'))
					||	((_char >= '0') && (_char <= '9'))
					||	(_char == '@')
				);
			};
			mUsernameEditBox.FocusHandler = EditBox.SelectAll;
			// The picture is refreshed on blur rather than per keystroke, so only the finished
			// name triggers a request.
			mUsernameEditBox.BlurHandler = delegate(EditBox e)
			{
				mUsernameEditBox.ClearSelection();									
				UpdateUserPicture();
			};
			// Fetches the picture for a remembered username right away.
			UpdateUserPicture();

			mPasswordEditBox = new EditBox(MenuScreen, Game.Authentication.Password, null);
			mPasswordEditBox.AnchoredRect = AnchoredRect.CreateFull(86, 0, 0, 0);
			loginBoxGroup.AddChild(mPasswordEditBox, true);
			mPasswordEditBox.TextColor = MenuScreen.Style.DefaultTextColor;
			mPasswordEditBox.PlaceholderText = Strings.Password;
			mPasswordEditBox.PasswordChar = '•';
			mPasswordEditBox.FocusHandler = EditBox.SelectAll;
			mPasswordEditBox.BlurHandler = delegate(EditBox _editBox)
			{
				mPasswordEditBox.ClearSelection();
			};
			mPasswordEditBox.ValidateHandler = delegate(EditBox _editBox)
			{
				DoLogin();
			};

			BoxGroup bottomLine = new BoxGroup(MenuScreen, Orientation.Horizontal, 2, Anchor.Start);
			loginBoxGroup.AddChild(bottomLine, true);

			CheckBox rememberMeCheckBox = new CheckBox(MenuScreen, Strings.RememberMe, null);
			bottomLine.AddChild(rememberMeCheckBox, true);
			rememberMeCheckBox.CheckState = Game.Authentication.RememberMe ? CheckBoxState.Checked : CheckBoxState.Unchecked;
			rememberMeCheckBox.ChangeHandler = delegate(CheckBox _checkBox, CheckBoxState _state)
			{
				Game.Authentication.RememberMe = (_state == CheckBoxState.Checked);
			};

			Label createAccountLabel = new Label(MenuScreen, Strings.CreateAccount, Anchor.Start);
			createAccountLabel.ClickHandler = delegate(Label _label)
			{
				Process.Start(new ProcessStartInfo("http://launcher.example/signup") { UseShellExecute = true });
			};
			createAccountLabel.Underline = true;
			createAccountLabel.Color = MenuScreen.Style.DefaultLinkColor;
			bottomLine.AddChild(createAccountLabel);

			Button loginButton = new Button(MenuScreen, Strings.LogIn, null);
			bottomLine.AddChild(loginButton);

			// Enter in either box and the button all lead to DoLogin, which ignores calls while a
			// connection is already running.
			mUsernameEditBox.ValidateHandler = mPasswordEditBox.ValidateHandler = delegate(EditBox _editBox)
			{
				DoLogin();
			};
			loginButton.ClickHandler = delegate(Button _button)
			{
				DoLogin();
			};
			#endregion

			#region Connecting page
			mConnectingPage = new Group(MenuScreen);

			SpinningWheel connectingWheel = new SpinningWheel(MenuScreen, Content.Load<Texture2D>("Sprites/Menu/SpinningWheel"));
			connectingWheel.AnchoredRect = AnchoredRect.CreateCentered(connectingWheel.ContentWidth, connectingWheel.ContentHeight);
			connectingWheel.AnchoredRect.Top = 130;
			mConnectingPage.AddChild(connectingWheel);

			mConnectionStatusLabel = new Label(MenuScreen, "", Anchor.Start);
			mConnectionStatusLabel.AnchoredRect = AnchoredRect.CreateBottomAnchored(20, 80, 20, MenuScreen.Style.DefaultButtonHeight);
			mConnectingPage.AddChild(mConnectionStatusLabel);

			BoxGroup buttonGroup = new BoxGroup(MenuScreen, Orientation.Horizontal, 0, Anchor.Start);
			buttonGroup.AnchoredRect = AnchoredRect.CreateBottomAnchored(20, 40, 20, MenuScreen.Style.DefaultButtonHeight);
			mConnectingPage.AddChild(buttonGroup);

			mCancelButton = new Button(MenuScreen, Strings.Cancel, null);
			// Stops the master client, cancels and drops the version request, cancels a running
			// download, and returns to the login page; the cancelled callbacks then return without
			// acting.
			mCancelButton.ClickHandler = delegate(Button _button)
			{
				mMasterClient.Reset();
				if (mLatestPackageVersionsClient != null)
				{
					mLatestPackageVersionsClient.CancelAsync();
					mLatestPackageVersionsClient = null;
				}
				if (mWebClient != null && mWebClient.IsBusy)
				{
					mWebClient.CancelAsync();
				}
				DisplayLoginPage();
			};
			buttonGroup.AddChild(mCancelButton);
			#endregion

			mContentGroup.AddChild(mLoginPage);

			MenuScreen.Focus(mUsernameEditBox);

			Game.IsMouseVisible = true;
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Uses the part after the first '@', e.g. "team@alice" asks for "alice"; a name without
		/// '@' is used whole.
		/// </summary>
		private void UpdateUserPicture()
		{
			string strUsername = mUsernameEditBox.Text;
			int iAtIndex = strUsername.IndexOf("@");
			if (iAtIndex != -1)
			{
				strUsername = strUsername.Substring(iAtIndex + 1);
			}

			// The default picture is shown immediately and replaced only when the reply arrives
			// with data and the name is still the latest one requested.
			if (strUsername != mstrLastRequestedPictureUsername)
			{
				mUserPictureImage.Texture = mDefaultUserPicture;
				mstrLastRequestedPictureUsername = strUsername;

				UserAccount.GetPicture(strUsername, delegate(byte[] _buffer)
				{
					if (_buffer != null && strUsername == mstrLastRequestedPictureUsername)
					{
						mUserPictureImage.Texture = Texture2D.FromStream(Game.GraphicsDevice, new MemoryStream(_buffer));
					}
				});
			}
		}

		private string GetVersion(string _strFilepath)
		{
			try
			{
				return AssemblyName.GetAssemblyName(_strFilepath).Version.ToString();
			}
			catch
			{
				return "";
			}
		}

		public override void Update(float _fElapsedTime)
		{
			// The master client is pumped once per frame before the base menu update; the
			// connection started in DoLogin relies on this per-frame call.
			mMasterClient.Pump();
			
			base.Update(_fElapsedTime);
		}

		private void DoLogin()
		{
			// Returns early while the master client is running or the name is empty, so repeated
			// Enter presses or clicks start no second connection.
			if (mMasterClient.Status != Lidgren.Network.NetPeerStatus.NotRunning || mUsernameEditBox.Text == "")
			{
				return;
			}

			// The account type is reset only when the username changed, keeping the known type for
			// the same user.
			if (Game.Authentication.Username != mUsernameEditBox.Text)
			{
				Game.Authentication.Username = mUsernameEditBox.Text;
				Game.Authentication.AccountType = UserAccountType.NotLogged;
			}
			Game.Authentication.Password = mPasswordEditBox.Text;

			// With RememberMe set, credentials are written before connecting; a write failure
			// shows an error and the page stays on login.
			if (Game.Authentication.RememberMe)
			{
				try
				{
					UpdateStoredCredentials();
				}
				catch (Exception e)
				{
					Game.ShowErrorMessageBox(
						Strings.CouldNotStartCraftStudioTitle,
						string.Format(Strings.CouldNotWriteLoginFile, e.Message)
					);
					return;
				}
			}

			mContentGroup.Clear();
			mContentGroup.AddChild(mConnectingPage);
			MenuScreen.Focus(mCancelButton);

			mConnectionStatusLabel.Text = Strings.StatusCheckingForUpdates;
			// Handlers are reassigned on every login, replacing those of earlier attempts.
			mMasterClient.ConnectedHandler = delegate(UserAccountType _accountType)
			{
				// On success the account type is recorded and the master client reset before the
				// version check starts, so a later DoLogin sees it as not running.
				Game.Authentication.AccountType = _accountType;
				mMasterClient.Reset();
				GetLatestPackageVersions();
			};
			mMasterClient.DisconnectedHandler = delegate(MasterClient.DisconnectReason _reason, string _strMessage)
			{
				mMasterClient.Reset();
				switch (_reason)
				{
					// When a local client exists, the message offers starting anyway; SetupError
					// makes the same check to pick the popup.
					case MasterClient.DisconnectReason.CouldNotConnect:
					{
						string strErrorMsg = _strMessage;
						if (mstrLocalClientVersion != "")
						{
							strErrorMsg = string.Format(Strings.CouldNotConnectStartAnyway, _strMessage);
						}
						SetupError(strErrorMsg);
						break;
					}
					// A protocol mismatch offers a launcher update; declining returns to login.
					case MasterClient.DisconnectReason.ProtocolVersionMismatch:
						MessagePopup.Setup(
							Strings.LauncherUpdateAvailableTitle,
							Strings.LauncherUpdateAvailable,
							Strings.InstallUpdate,
							NuclearWinter.i18n.Common.Cancel,
							delegate(bool _bConfirm)
							{
								if (_bConfirm)
								{
									DoLauncherUpdate();									
								}
								else
								{
									DisplayLoginPage();
								}
							}
						);
						MessagePopup.Open(600, MenuScreen.Style.PopupFrameCornerSize * 2 + MenuScreen.Style.DefaultButtonHeight * 4 + 20);
						break;
					// Shows the reason in a popup and switches to the login page behind it.
					case MasterClient.DisconnectReason.Unknown:
						MessagePopup.Setup(
							Strings.MasterServerErrorTitle,
							string.Format(Strings.DisconnectedReason, _strMessage),
							NuclearWinter.i18n.Common.Close);
						MessagePopup.Open(600, MenuScreen.Style.PopupFrameCornerSize * 2 + MenuScreen.Style.DefaultButtonHeight * 4 + 20);
						DisplayLoginPage();
						break;
					default:
						DisplayLoginPage();
						break;
				}
			};
			mMasterClient.Connect(
				Game.Authentication.Username,
				Game.Authentication.Password,
				"launcher.example",
				4231
			);
		}

		/// <summary>
		/// Used for connection and version-check failures. With a local client installed,
		/// confirming starts it offline; otherwise only a close button is offered, leading back to
		/// login.
		/// </summary>
		private void SetupError(string _strErrorMsg)
		{
			if (mstrLocalClientVersion != "")
			{
				MessagePopup.Setup(
					Strings.MasterServerErrorTitle,
					_strErrorMsg,
					Strings.StartAnyway,
					NuclearWinter.i18n.Common.Close,
					delegate(bool _bConfirm)
					{
						if (_bConfirm)
						{
							LaunchCraftStudio(true);
						}
						else
						{
							DisplayLoginPage();
						}
					}
				);
				MessagePopup.Open(600, MenuScreen.Style.PopupFrameCornerSize * 2 + MenuScreen.Style.DefaultButtonHeight * 4 + 20);
			}
			else
			{
				MessagePopup.Setup(
					Strings.MasterServerErrorTitle,
					string.Format(Strings.CouldNotConnect, _strErrorMsg),
					NuclearWinter.i18n.Common.Close,
					false,
					delegate()
					{
						DisplayLoginPage();
					}
				);
				MessagePopup.Open(600, MenuScreen.Style.PopupFrameCornerSize * 2 + MenuScreen.Style.DefaultButtonHeight * 4 + 20);
			}
		}

		/// <summary>
		/// Downloads asynchronously into a fresh random folder under Temp, keeping the URI's
		/// extension, e.g. ".zip" or ".msi". The status label shows progress as "label (42 %)". On
		/// completion the field is cleared; a cancelled download does nothing, an error goes to the
		/// error callback, and success passes the temporary file path to the complete callback.
		/// </summary>
		private void DownloadFile(
			string _strUri,
			string _strStatusLabel,
			Action<string> _completeCallback,
			Action<Exception> _errorCallback)
		{
			string strTmpFilename = Path.Combine(GetTempDirectory(true), Path.GetRandomFileName() + Path.GetExtension(_strUri));

			mWebClient = new WebClient();
			mWebClient.Proxy = null;

			mWebClient.DownloadProgressChanged += delegate(object sender, DownloadProgressChangedEventArgs e)
			{
				mConnectionStatusLabel.Text = _strStatusLabel + string.Format(" ({0} %)", e.ProgressPercentage);
			};
			
			mWebClient.DownloadFileCompleted += delegate(object _sender, System.ComponentModel.AsyncCompletedEventArgs _e)
			{
				mWebClient = null;
				
				if (_e.Cancelled)
				{
					return;
				}

				if (_e.Error != null)
				{
					_errorCallback(_e.Error);
					return;
				}
				_completeCallback(strTmpFilename);
			};
			mWebClient.DownloadFileAsync(
				new Uri(_strUri),
				strTmpFilename
			);

			mConnectionStatusLabel.Text = _strStatusLabel;
		}

		private void DoLauncherUpdate()
		{
			string platformFolder, platformExt;
			// The SDL platform name picks the installer folder and extension; any other name
			// throws.
			switch (SDL2.SDL.SDL_GetPlatform())
			{
				case "Windows":
					platformExt = "msi";
					platformFolder = "Windows";
					break;
				case "Mac OS X":
					platformExt = "pkg";
					platformFolder = "OSX";
					break;
				case "Linux":
					platformExt = "deb";
					platformFolder = "Linux";
					break;
				default:
					throw new Exception("Unhandled SDL platform: " + SDL2.SDL.SDL_GetPlatform());
			}

			DownloadFile(
                string.Format("http://launcher.example/files/{0}/CraftStudio.{1}", platformFolder, platformExt),
				Strings.StatusDownloadingLauncherUpdate,
				OnLauncherUpdateDownloadCompleted,
				OnLauncherUpdateDownloadFailed
			);
		}

		/// <summary>
		/// Opens the downloaded installer through the shell and exits the launcher only if it
		/// started; otherwise the error is shown and the launcher stays open.
		/// </summary>
		private void OnLauncherUpdateDownloadCompleted(string _strFilepath)
		{
			try
			{
				Process.Start(new ProcessStartInfo(_strFilepath) { UseShellExecute = true });
			}
			catch (Exception e)
			{
				Game.ShowErrorMessageBox(
					Strings.CouldNotStartLauncherUpdateTitle,
					string.Format(Strings.CouldNotStartCraftStudioMSI, e.Message)
				);
				return;
			}

			Game.Exit();
		}

		private void OnLauncherUpdateDownloadFailed(Exception _error)
		{
			Game.ShowErrorMessageBox(
				Strings.CouldNotStartLauncherUpdateTitle,
				string.Format(Strings.CouldNotStartCraftStudioMSI, _error.Message)
			);
			DisplayLoginPage();
		}

		/// <summary>
		/// Any earlier request is cancelled first so at most one version check is active.
		/// </summary>
		private void GetLatestPackageVersions()
		{
			if (mLatestPackageVersionsClient != null)
			{
				mLatestPackageVersionsClient.CancelAsync();
				mLatestPackageVersionsClient = null;
			}
			mLatestPackageVersionsClient = new WebClient();
			mLatestPackageVersionsClient.Encoding = Encoding.UTF8;
			mLatestPackageVersionsClient.Proxy = null;
			mLatestPackageVersionsClient.DownloadStringCompleted += delegate(object sender, DownloadStringCompletedEventArgs e)
			{
				// A cancelled request returns silently because the cancel button has already
				// switched pages.
				if (e.Cancelled)
				{
					return;
				}

				if (e.Error != null)
				{
					SetupError(e.Error.Message);
					return;
				}

				try
				{
					// A key missing from the JSON leaves its field null, which then differs from
					// the local version. A deserialization exception becomes a fixed error
					// message.
					CraftStudioPackagesInfo packages = JsonConvert.DeserializeObject<CraftStudioPackagesInfo>(e.Result);
					mstrLatestClientVersion = packages.ClientVersion;
					mstrLatestRuntimeVersions["XNA"] = packages.XnaRuntimeVersion;
					mstrLatestRuntimeVersions["FNA"] = packages.FnaRuntimeVersion;
					mstrLatestRuntimeVersions["Web"] = packages.WebRuntimeVersion;
					mstrLatestServerVersion = packages.ServerVersion;
				}
				catch
				{
					SetupError("http://launcher.example/builds.json returned invalid data");
					return;
				}
				LaunchOrUpdate();
			};
			string strQuery = "http://launcher.example/builds.json";
            mLatestPackageVersionsClient.DownloadStringAsync(new Uri(strQuery));
		}

		private void LaunchOrUpdate()
		{
			if (mstrLatestClientVersion != mstrLocalClientVersion)
			{
				DownloadFile(
                    string.Format("http://launcher.example/files/CraftStudioClient/CraftStudioClient{0}.zip", mstrLatestClientVersion),
					Strings.StatusUpdatingClient,
					OnClientUpdateDownloadCompleted,
					OnClientUpdateFailed
				);
			}
			else
			{
				// The first runtime whose version differs is downloaded, and the method returns;
				// the closure passes that platform and its latest version to the install handler.
				foreach (string platform in mstrLocalRuntimeVersions.Keys)
				{
					if (mstrLatestRuntimeVersions[platform] != mstrLocalRuntimeVersions[platform])
					{
						DownloadFile(
                            "http://launcher.example/files/CraftStudioRuntime/" + platform + string.Format("/CraftStudioRuntime{0}.zip", mstrLatestRuntimeVersions[platform]),
							string.Format(Strings.StatusUpdatingRuntime, platform),
							delegate (string _strFilepath)
							{
								OnRuntimeUpdateDownloadCompleted(_strFilepath, platform, mstrLatestRuntimeVersions[platform]);
							},
							OnRuntimeUpdateFailed
						);
						return;
					}
				}

				if (mstrLatestServerVersion != mstrLocalServerVersion)
				{
					// Confirming downloads the server; declining skips the server and launches the
					// client online.
					Action<bool> updateCallback = delegate (bool _bConfirm)
					{
						if (_bConfirm)
						{
							DownloadFile(
                                string.Format("http://launcher.example/files/CraftStudioServer/CraftStudioServer{0}.zip", mstrLatestServerVersion),
								Strings.StatusUpdatingServer,
								OnServerUpdateDownloadCompleted,
								OnServerUpdateFailed
							);
						}
						else
						{
							LaunchCraftStudio(false);
						}
					};

					// Only an existing server installation is asked about; when none exists, the
					// server is downloaded without a prompt.
					if (Directory.Exists(Game.ServerPath))
					{
						MessagePopup.Setup(
							Strings.ServerUpdateAvailableTitle,
							Strings.ServerUpdateAvailable,
							Strings.DownloadUpdate,
							Strings.NotNow,
							updateCallback
						);
						MessagePopup.Open(600, MenuScreen.Style.PopupFrameCornerSize * 2 + MenuScreen.Style.DefaultButtonHeight * 4 + 20);
					}
					else
					{
						updateCallback(true);
					}
				}
				else
				{
					LaunchCraftStudio(false);
				}
			}
		}

		/// <summary>
		/// Returns a random path under Temp. With _bCreate the folder itself is created; otherwise
		/// only Temp is, leaving the path free as a Directory.Move destination, which must not
		/// already exist.
		/// </summary>
		private string GetTempDirectory(bool _bCreate)
		{
			string strTempDir = Path.Combine(Game.DataPath, "Temp", Path.GetRandomFileName());
			Directory.CreateDirectory(_bCreate ? strTempDir : Path.Combine(Game.DataPath, "Temp"));
			return strTempDir;
		}

		private void DeleteTempFolder()
		{
			// A non-recursive delete only removes Temp when it is empty, and any failure is
			// swallowed.
			string strTempDir = Path.Combine(Game.DataPath, "Temp");
			if (Directory.Exists(strTempDir))
			{
				try
				{
					Directory.Delete(strTempDir);
				}
				catch { /* no big deal if this fails. */ }
			}
		}

		// even if you delete a folder, it can be asynchronously deleted.
		private void EnsureDirectoryIsDeleted(string _strPath)
		{
			if (Directory.Exists(_strPath))
			{
				Directory.Delete(_strPath, true);
			}

			// Polls at most 20 times at 100 ms, about 2 seconds, before giving up with an
			// IOException.
			for (int i = 0; Directory.Exists(_strPath) && i < 20; ++i)
			{
				Thread.Sleep(100);
			}

			if (Directory.Exists(_strPath))
			{
				throw new IOException(string.Format("The path {0} still exists", _strPath));
			}
		}

		private void OnClientUpdateDownloadCompleted(string _strFilepath)
		{
			// Extracts beside the archive into a folder named after it, e.g. Temp/r1/r2.zip into
			// Temp/r1/r2. The archive must hold a top-level folder named for the client and its
			// latest version, which becomes the new client folder.
			string strDirname = Path.Combine(Path.GetDirectoryName(_strFilepath), Path.GetFileNameWithoutExtension(_strFilepath));
			using (ZipFile zip = new ZipFile(_strFilepath))
			{
				zip.ExtractAll(strDirname);
			}

			try
			{
				// The old client folder must be fully gone before the move, since Directory.Move
				// fails onto an existing path.
				EnsureDirectoryIsDeleted(Game.ClientPath);
			}
			catch (Exception e)
			{
				OnClientUpdateFailed(e);
				return;
			}

			Directory.Move(Path.Combine(strDirname, string.Format("CraftStudioClient{0}", mstrLatestClientVersion)), Game.ClientPath);

			// Removes the extraction folder, the archive, then its random folder, in that order,
			// because each non-recursive delete needs its contents gone first.
			Directory.Delete(strDirname);
			File.Delete(_strFilepath);
			Directory.Delete(Path.GetDirectoryName(_strFilepath));

			// Recording the new version lets the next LaunchOrUpdate call move on to the runtimes.
			mstrLocalClientVersion = mstrLatestClientVersion;
			LaunchOrUpdate();
		}

		private void OnClientUpdateFailed(Exception _error)
		{
			Game.ShowErrorMessageBox(
				Strings.CouldNotUpdateClientTitle,
				string.Format(Strings.CouldNotUpdateClient, _error.Message)
			);
			DisplayLoginPage();
		}

		private void OnServerUpdateDownloadCompleted(string _strFilepath)
		{
			string strDirname = Path.Combine(Path.GetDirectoryName(_strFilepath), Path.GetFileNameWithoutExtension(_strFilepath));
			using (ZipFile zip = new ZipFile(_strFilepath))
			{
				zip.ExtractAll(strDirname);
			}

			string strProjectsPath = Path.Combine(Game.ServerPath, "Projects");
			string strTempDirectory = null;
			// User projects are moved out to a temporary path before the server folder is wiped,
			// then moved back after the new server is in place.
			if (Directory.Exists(strProjectsPath))
			{
				strTempDirectory = GetTempDirectory(false);
				try
				{
					Directory.Move(strProjectsPath, strTempDirectory);
				}
				catch (Exception e)
				{
					OnServerUpdateFailed(e);
					return;
				}
			}

			try
			{
				EnsureDirectoryIsDeleted(Game.ServerPath);
			}
			catch (Exception e)
			{
				// If the wipe fails, projects are moved back before reporting so they are not left
				// in Temp.
				if (strTempDirectory != null)
				{
					Directory.Move(strTempDirectory, strProjectsPath);
				}
				OnServerUpdateFailed(e);
				return;
			}

			Directory.Move(Path.Combine(strDirname, string.Format("CraftStudioServer{0}", mstrLatestServerVersion)), Game.ServerPath);

			Directory.Delete(strDirname);
			File.Delete(_strFilepath);
			Directory.Delete(Path.GetDirectoryName(_strFilepath));

			if (strTempDirectory != null)
			{
				try
				{
					Directory.Move(strTempDirectory, strProjectsPath);
				}
				catch (Exception e)
				{
					OnServerUpdateFailed(e);
					return;
				}
			}

			mstrLocalServerVersion = mstrLatestServerVersion;
			LaunchOrUpdate();
		}
		private void OnServerUpdateFailed(Exception _error)
		{
			Game.ShowErrorMessageBox(
				Strings.CouldNotUpdateServerTitle,
				string.Format(Strings.CouldNotUpdateServer, _error.Message)
			);
			DisplayLoginPage();
		}

		private void OnRuntimeUpdateDownloadCompleted(string _strFilepath, string _platform, string _strVersion)
		{
			// Ensures the runtime root exists so the move into its platform subfolder has a
			// parent.
			Directory.CreateDirectory(Game.RuntimePath);

			string strDirname = Path.Combine(Path.GetDirectoryName(_strFilepath), Path.GetFileNameWithoutExtension(_strFilepath));
			using (ZipFile zip = new ZipFile(_strFilepath))
			{
				zip.ExtractAll(strDirname);
			}

			string strRuntimePath = Path.Combine(Game.RuntimePath, _platform);
			try
			{
				EnsureDirectoryIsDeleted(strRuntimePath);
			}
			catch (Exception e)
			{
				OnRuntimeUpdateFailed(e);
				return;
			}
			// Same layout as the client archive: a top-level folder named with the runtime
			// version, moved into the platform's folder.
			Directory.Move(Path.Combine(strDirname, string.Format("CraftStudioRuntime{0}", _strVersion)), strRuntimePath);

			Directory.Delete(strDirname);
			File.Delete(_strFilepath);
			Directory.Delete(Path.GetDirectoryName(_strFilepath));

			// Marks this platform current so the next LaunchOrUpdate pass checks the following
			// runtime or the server.
			mstrLocalRuntimeVersions[_platform] = mstrLatestRuntimeVersions[_platform];
			LaunchOrUpdate();
		}

		private void OnRuntimeUpdateFailed(Exception _error)
		{
			Game.ShowErrorMessageBox(
				Strings.CouldNotUpdateRuntimeTitle,
				string.Format(Strings.CouldNotUpdateRuntime, _error.Message)
			);
			DisplayLoginPage();
		}

		/// <summary>
		/// Replaces the connecting page with the login page and refocuses the username box.
		/// </summary>
		private void DisplayLoginPage()
		{
			mContentGroup.Clear();
			mContentGroup.AddChild(mLoginPage);
			MenuScreen.Focus(mUsernameEditBox);
		}

		/// <summary>
		/// Credentials are written on every launch attempt, not only when the checkbox is set; a
		/// write failure aborts without leaving the current page. If starting the client fails, the
		/// error is shown and the login page returns.
		/// </summary>
		private void LaunchCraftStudio(bool _bStartOffline)
		{
			DeleteTempFolder();

			try
			{
				UpdateStoredCredentials();
			}
			catch (Exception e)
			{
				Game.ShowErrorMessageBox(
					Strings.CouldNotStartCraftStudioTitle,
					string.Format(Strings.CouldNotWriteLoginFile, e.Message)
				);
				return;
			}

			try
			{
				// On Windows the client is the .exe; elsewhere the name without extension is made
				// executable with chmod, escaping quotes in the path and waiting for chmod to
				// finish before the start.
				string strCraftStudioClientEXE = Path.Combine(Game.ClientPath, "CraftStudioClient");
				if (SDL2.SDL.SDL_GetPlatform() == "Windows")
				{
					strCraftStudioClientEXE += ".exe";
				}
				else
				{
					// mono doesn't guarantee execution permission on exe.
					Process.Start("chmod","u+x \"" + strCraftStudioClientEXE.Replace("\"", "\\\"") + "\"").WaitForExit();
				}

				// Offline mode, chosen from the connection error popup, passes "--start-offline"
				// to the client.
				if (_bStartOffline == false)
				{
					Process.Start(strCraftStudioClientEXE);
				}
				else
				{
					Process.Start(strCraftStudioClientEXE, "--start-offline");
				}

				// The launcher exits only after the client process was started.
				Game.Exit();
			}
			catch (Exception e)
			{
				Game.ShowErrorMessageBox(
					Strings.CouldNotStartCraftStudioTitle,
					string.Format(Strings.CouldNotStartCraftStudioClientEXE, e.Message)
				);
				DisplayLoginPage();
			}
		}

		private void UpdateStoredCredentials()
		{
			// Stored credentials live in Auth.cfg under the data path; exceptions from the write
			// reach the callers, which report them.
			string strAuthPath = Path.Combine(Game.DataPath, "Auth.cfg");
			Game.Authentication.WriteToFile(strAuthPath);
		}
		#endregion
	}
}
