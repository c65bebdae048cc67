// Small replacement stand-in for the NuclearWinter framework, written for this project.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SDL2;

namespace NuclearWinter
{
	public class NuclearGame : Game
	{
		#region Game-thread synchronization context
		// Post and Send queue the callback, Update runs the queue on the game thread
		class GameSynchronizationContext : SynchronizationContext
		{
			ConcurrentQueue<Action> mQueue = new ConcurrentQueue<Action>();

			public override void Post(SendOrPostCallback _callback, object _state) => mQueue.Enqueue(() => _callback(_state));
			public override void Send(SendOrPostCallback _callback, object _state) => Post(_callback, _state);
			public override SynchronizationContext CreateCopy() => this;

			// Callbacks queued while these run wait for the next Update
			public void RunPending()
			{
				Action action;
				for (int i = mQueue.Count; i > 0 && mQueue.TryDequeue(out action); i--)
					action();
			}
		}

		GameSynchronizationContext mSyncContext = new GameSynchronizationContext();
		#endregion

		public GraphicsDeviceManager Graphics { get; }
		public SpriteBatch SpriteBatch { get; private set; }

		public static string ApplicationDataFolderPath
		{
			get
			{
				if (OperatingSystem.IsWindows())
					return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
				string strXdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
				return string.IsNullOrEmpty(strXdg) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share") : strXdg;
			}
		}

		// The SDL2 bindings call the SDL that MonoGame loads (its own on x64, the system's elsewhere): one mouse state, one window
		static NuclearGame()
		{
			NativeLibrary.SetDllImportResolver(typeof(SDL).Assembly, (_strName, _assembly, _path) => NativeLibrary.Load("libSDL2-2.0.so.0", typeof(Game).Assembly, null));
		}

		public NuclearGame(bool _bFullScreen)
		{
			Graphics = new GraphicsDeviceManager(this);
			Graphics.IsFullScreen = _bFullScreen;
			SynchronizationContext.SetSynchronizationContext(mSyncContext);
		}

		protected override void LoadContent()
		{
			SpriteBatch = new SpriteBatch(GraphicsDevice);
			base.LoadContent();
		}

		protected override void Update(GameTime _time)
		{
			mSyncContext.RunPending();
			base.Update(_time);
		}

		// Blocks until dismissed, as SDL's message box does
		public void ShowErrorMessageBox(string _strTitle, string _strMessage)
		{
			Console.Error.WriteLine(_strTitle + ": " + _strMessage);
			SDL.SDL_ShowSimpleMessageBox(SDL.SDL_MessageBoxFlags.SDL_MESSAGEBOX_ERROR, _strTitle, _strMessage, Window.Handle);
		}
	}

	public static class Utils
	{
		public static Color ColorFromHex(string _strHex)
		{
			uint iValue = Convert.ToUInt32(_strHex.TrimStart('#'), 16);
			return new Color((int)(iValue >> 16) & 255, (int)(iValue >> 8) & 255, (int)iValue & 255);
		}
	}
}

namespace NuclearWinter.i18n
{
	public static class Common
	{
		public static string Cancel => "Cancel";
		public static string Close => "Close";
	}
}
