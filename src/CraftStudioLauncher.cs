/*
 * Sets up the launcher as a NuclearGame. The constructor picks the per-user CraftStudio data
 * folder and moves older folder layouts into it. It then derives the client, runtime and server
 * paths and loads saved credentials, turning a legacy Login.cfg into Auth.cfg. LoadContent builds
 * the shared UI Style from content assets. Each frame, Update advances the main menu manager and
 * Draw paints the background and then the menu.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.UI;
using CraftStudioMasterCommon;
using System;
using System.IO;
using Lidgren.Network;
using Ionic.Zip;
using CraftStudioLauncher.i18n;

namespace CraftStudioLauncher
{
	class CraftStudioLauncher : NuclearGame
	{
		/// <summary>
		/// Stays null until LoadContent runs, so code that reads it must run after content loading.
		/// </summary>
		internal Style UIStyle { get; private set; }
		public CraftStudioMasterCommon.Authentication Authentication { get; private set; }

		internal readonly string DataPath;
		internal readonly string ClientPath;
		internal readonly string ServerPath;
		internal readonly string RuntimePath;

		MainMenuManager mMainMenuManager;
		Texture2D mBackgroundTex;


		const float sfDuration = .5f;

		float mfTimer = 0;

		public CraftStudioLauncher() : base(false)
		{
			Content.RootDirectory = "Content";
			Graphics.IsFullScreen = false;

			DataPath = Path.Combine(NuclearGame.ApplicationDataFolderPath, "CraftStudio");
			// Migration runs only when the new folder is missing and the app-data root ends in
			// /.local/share; for example ~/.local/share/CraftStudio being absent makes it look for
			// ~/.config/CraftStudio and move that instead.
			if (!Directory.Exists(DataPath) && NuclearGame.ApplicationDataFolderPath.EndsWith("/.local/share"))
			{
				// Move data stored in ~/.config by earlier versions to ~/.local/share
				string strOldDataPath = Path.Combine(NuclearGame.ApplicationDataFolderPath.Replace("/.local/share", "/.config"), "CraftStudio");
				if (Directory.Exists(strOldDataPath))
					Directory.Move(strOldDataPath, DataPath);
			}
			// Runs after the possible move and does nothing if the folder already exists.
			Directory.CreateDirectory(DataPath);

			ClientPath = Path.Combine(DataPath, "CraftStudioClient");
			RuntimePath = Path.Combine(DataPath, "CraftStudioRuntime");
			ServerPath = Path.Combine(DataPath, "CraftStudioServer");

			// Doing poor-man upgrade for people who ran older versions
			string strOldPath = Path.Combine(DataPath, "ClientApp");
			// The rename happens only when ClientPath is absent, because Directory.Move fails if
			// the destination already exists.
			if (Directory.Exists(strOldPath) && !Directory.Exists(ClientPath))
			{
				Directory.Move(strOldPath, ClientPath);
			}
			// If the runtime folder holds CraftStudioRuntime.exe, the whole folder is deleted
			// recursively, and any failure is ignored so startup continues.
			if (File.Exists(Path.Combine(RuntimePath, "CraftStudioRuntime.exe")))
			{
				try
				{
					Directory.Delete(RuntimePath, true);
				}
				catch { }
			}
			
			

			Authentication = new CraftStudioMasterCommon.Authentication();
			try
			{
				// Only FileNotFoundException leads to the legacy path; any other read error leaves
				// the constructor.
				Authentication.ReadFromFile(Path.Combine(DataPath, "Auth.cfg"));
			}
			catch (FileNotFoundException)
			{
				// Load old auth file from previous versions
				try
				{
					// The legacy file holds two length-prefixed strings, username then password,
					// as written by BinaryWriter; any read failure is swallowed and the defaults
					// are kept.
					using (FileStream authFile = File.OpenRead(Path.Combine(DataPath, "Login.cfg")))
					{
						BinaryReader authReader = new BinaryReader(authFile);

						Authentication.Username = authReader.ReadString();
						Authentication.Password = authReader.ReadString();
					}
				}
				catch
				{
				}

				// Save into newest format
				Authentication.WriteToFile(Path.Combine(DataPath, "Auth.cfg"));

				// Remove old file
				File.Delete(Path.Combine(DataPath, "Login.cfg"));
			}
			// Without RememberMe, the loaded credentials are blanked in memory and the account
			// type drops back to User.
			if (!Authentication.RememberMe)
			{
				// Be sure the credentials are nicked
				Authentication.Username = "";
				Authentication.Password = "";
				Authentication.AccountType = UserAccountType.User;
			}
		}

		protected override void Initialize()
		{
			base.Initialize();

			// Created after base.Initialize so the base game setup has already run.
			mMainMenuManager = new MainMenuManager(this);

			ResetElapsedTime();
		}

		protected override void LoadContent()
		{
			base.LoadContent();

			mBackgroundTex = Content.Load<Texture2D>("Sprites/LauncherBackground");


			UIStyle = new Style();
			UIStyle.SmallFont = new UIFont(Content.Load<SpriteFont>("Fonts/SmallFont"), 12, -2);
			UIStyle.MediumFont = new UIFont(Content.Load<SpriteFont>("Fonts/MediumFont"), 16, -1);
			UIStyle.LargeFont = new UIFont(Content.Load<SpriteFont>("Fonts/LargeFont"), 22, -5);
			UIStyle.ExtraLargeFont = new UIFont(Content.Load<SpriteFont>("Fonts/ExtraLargeFont"), 28, -8);
			UIStyle.DefaultTextColor = new Color(69, 65, 57);
			UIStyle.DefaultLinkColor = Utils.ColorFromHex("4a3ec7");
			UIStyle.DefaultButtonHeight = 40;

			UIStyle.Panel = Content.Load<Texture2D>("Sprites/Panels/SimplePanel");
			UIStyle.PanelCornerSize = 10;

			UIStyle.LabelPadding = new Box(5);

			UIStyle.ButtonCornerSize = 10;
			UIStyle.ButtonVerticalPadding = 0;
			UIStyle.ButtonHorizontalPadding = 10;

			UIStyle.ButtonFrame = Content.Load<Texture2D>("Sprites/Buttons/Button");
			UIStyle.ButtonDownFrame = Content.Load<Texture2D>("Sprites/Buttons/ButtonDown");

			UIStyle.ButtonHoverOverlay = Content.Load<Texture2D>("Sprites/Buttons/ButtonHoverOverlay");
			UIStyle.ButtonFocusOverlay = Content.Load<Texture2D>("Sprites/Buttons/ButtonFocusOverlay");
			UIStyle.ButtonDownOverlay = Content.Load<Texture2D>("Sprites/Buttons/ButtonDownOverlay");

			UIStyle.EditBoxFrame = Content.Load<Texture2D>("Sprites/EditBox");
			UIStyle.EditBoxHoverOverlay = Content.Load<Texture2D>("Sprites/Buttons/ButtonHoverOverlay");
			UIStyle.EditBoxCornerSize = 15;
			// Reuses DefaultTextColor, so it must stay after that assignment.
			UIStyle.EditBoxTextColor = UIStyle.DefaultTextColor;
			UIStyle.EditBoxPadding = new Box(10);

			UIStyle.PopupFrame = Content.Load<Texture2D>("Sprites/PopupFrame");
			UIStyle.PopupFrameCornerSize = 25;

			UIStyle.CheckBoxSize = 20;
			UIStyle.CheckBoxFrameCornerSize = 10;
			UIStyle.CheckBoxPadding = new Box(5);
			UIStyle.CheckBoxLabelSpacing = 5;
			UIStyle.CheckBoxFrame = Content.Load<Texture2D>("Sprites/CheckBox/CheckBoxFrame");
			UIStyle.CheckBoxFrameHover = Content.Load<Texture2D>("Sprites/CheckBox/CheckBoxFrameHoverOverlay");
			UIStyle.CheckBoxChecked = Content.Load<Texture2D>("Sprites/CheckBox/Checked");
			UIStyle.CheckBoxUnchecked = Content.Load<Texture2D>("Sprites/CheckBox/Unchecked");
		}

		protected override void Update(GameTime _time)
		{
			// Frame time in seconds; at 60 frames per second this is about 0.0167.
			float fDt = (float)_time.ElapsedGameTime.TotalSeconds;

			mMainMenuManager.Update(fDt);

			mfTimer += fDt;
			base.Update(_time);
		}

		protected override void Draw(GameTime _time)
		{
			
			// Position and origin are both the window centre, so the texture's own pixel at
			// (width/2, height/2) lands there. For a 1280x720 window that is (640,360) for both,
			// which puts the texture's top-left at the window's top-left at scale 1.
			Vector2 vCenter = new Vector2(Window.ClientBounds.Width, Window.ClientBounds.Height) / 2;
			SpriteBatch.Begin(SpriteSortMode.Deferred, null);
			SpriteBatch.Draw(mBackgroundTex, vCenter, null, Color.White, 0, vCenter, Vector2.One, SpriteEffects.None, 0);

			SpriteBatch.End();
			
			// Called after the background batch ends, so the menu draws on top of it.
			mMainMenuManager.Draw();

			base.Draw(_time);
		}
	}
}
