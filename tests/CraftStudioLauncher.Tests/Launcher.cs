/*
 * Hosts the real CraftStudioLauncher in-process for the tests. Run queues each test onto one
 * background game thread and gives it a new Launcher with its own temporary HOME, and with a PATH
 * that starts with a recording xdg-open. Start replaces Console.Error and creates the game. UI
 * state is read through reflection on private fields of MainMenuManager. Helper processes are
 * tracked and killed in Dispose, which also restores the synchronization context and
 * Console.Error. Test parallelism is off because environment variables and port 80 are shared by
 * the whole process.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Microsoft.Xna.Framework;
using NuclearWinter.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CraftStudioLauncher.Tests
{
	// Runs the real launcher one frame at a time under Xvfb, its data folder under a temporary HOME,
	// with the master server stand-in and a static file server over WebRoot as launcher.example
	sealed class Launcher : IDisposable
	{
		/// <summary>
		/// PATH is read once, before any constructor prepends a bin folder, so each test gets its
		/// own bin plus the original value rather than a growing chain.
		/// </summary>
		static readonly string sstrPath = Environment.GetEnvironmentVariable("PATH");
		public readonly string Home, DataPath, WebRoot, OpenedFile;
		public CraftStudioLauncher Game;
		public bool Exited;
		/// <summary>
		/// Appended from the web server's stderr event thread, under a lock on mlProcesses.
		/// </summary>
		public string WebLog = "";
		List<Process> mlProcesses = new List<Process>();
		/// <summary>
		/// Captured on the game thread while the Launcher is constructed. Dispose puts it back, so
		/// any context the game sets does not reach the next test.
		/// </summary>
		SynchronizationContext mTestContext = SynchronizationContext.Current;
		TextWriter mTestError = Console.Error;

		#region The game thread
		// MonoGame keeps to the thread of the first game: every test's launcher runs on this one
		static readonly BlockingCollection<Action> sGameThreadQueue = StartGameThread();

		/// <summary>
		/// Runs once through the static initializer. The thread runs queued actions one at a time,
		/// in order. IsBackground keeps it from holding the process open.
		/// </summary>
		static BlockingCollection<Action> StartGameThread()
		{
			BlockingCollection<Action> queue = new BlockingCollection<Action>();
			// and libGL stays loaded between games: SDL unloading and loading it again leaves MonoGame's GL calls dangling
			System.Runtime.InteropServices.NativeLibrary.Load("libGL.so.1");
			new Thread(delegate()
			{
				foreach (Action action in queue.GetConsumingEnumerable())
					action();
			}) { IsBackground = true }.Start();
			return queue;
		}

		/// <summary>
		/// Blocks the test thread until the action has run on the game thread. The Launcher is
		/// disposed even on failure, and any exception is rethrown here with its original stack so
		/// xunit reports it.
		/// </summary>
		public static void Run(Action<Launcher> _test)
		{
			ExceptionDispatchInfo error = null;
			ManualResetEventSlim done = new ManualResetEventSlim();
			sGameThreadQueue.Add(delegate()
			{
				try
				{
					using (Launcher launcher = new Launcher())
						_test(launcher);
				}
				catch (Exception e)
				{
					error = ExceptionDispatchInfo.Capture(e);
				}
				done.Set();
			});
			done.Wait();
			error?.Throw();
		}
		#endregion

		/// <summary>
		/// HOME makes the launcher's data resolve to Home/.local/share/CraftStudio. Clearing
		/// XDG_DATA_HOME keeps that default path in force.
		/// </summary>
		Launcher()
		{
			Home = Directory.CreateTempSubdirectory("launcher").FullName;
			DataPath = Path.Combine(Home, ".local", "share", "CraftStudio");
			WebRoot = Directory.CreateDirectory(Path.Combine(Home, "www")).FullName;
			OpenedFile = Path.Combine(Home, "opened.txt");
			Environment.SetEnvironmentVariable("HOME", Home);
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
			// The shell's opener records what it is given
			string strBin = Directory.CreateDirectory(Path.Combine(Home, "bin")).FullName;
			WriteScript(Path.Combine(strBin, "xdg-open"), "echo \"$1\" >> '" + OpenedFile + "'");
			Environment.SetEnvironmentVariable("PATH", strBin + ":" + sstrPath);
		}

		#region Game
		// The launcher's error box blocks until dismissed: a test fails instead, at the line the box writes first
		class ErrorBoxWriter : StringWriter
		{
			/// <summary>
			/// Only WriteLine(string) throws. Other writes just collect in the StringWriter.
			/// </summary>
			public override void WriteLine(string _strValue) => throw new Xunit.Sdk.XunitException("Error box: " + _strValue);
		}

		public void Start()
		{
			// The error writer must be in place before the game is built, so errors raised during
			// construction fail the test too.
			Console.SetError(new ErrorBoxWriter());
			Game = new CraftStudioLauncher();
			Game.Exiting += delegate { Exited = true; };
			// One frame builds the first page, so widgets and private fields can be read right
			// after Start.
			Game.RunOneFrame();
		}

		public void Restart()
		{
			// The Launcher and its HOME stay the same, so files written by the first game remain.
			Game.Dispose();
			Start();
		}

		public MainMenuManager Menu => Get<MainMenuManager>(Game, "mMainMenuManager");
		public Screen Screen => Menu.MenuScreen;

		public T Get<T>(string _strField) => Get<T>(Menu, _strField);

		static T Get<T>(object _object, string _strField)
		{
			// Reads a private instance field by its exact name. A misspelt name makes GetValue
			// fail with NullReferenceException.
			return (T)_object.GetType().GetField(_strField, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_object);
		}

		/// <summary>
		/// The condition is checked before each frame, so one that is already true runs no frame.
		/// On time-out it returns false instead of throwing, and exceptions from a frame pass
		/// straight through.
		/// </summary>
		public bool RunUntil(Func<bool> _condition, int _iMilliseconds = 10000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!_condition())
			{
				if (watch.ElapsedMilliseconds > _iMilliseconds)
					return false;
				Game.RunOneFrame();
				Thread.Sleep(5);
			}
			return true;
		}

		/// <summary>
		/// A page counts as shown when its group is a child of mContentGroup.
		/// </summary>
		public bool OnLoginPage => Get<Group>("mContentGroup").Children.Contains(Get<Group>("mLoginPage"));
		public bool OnConnectingPage => Get<Group>("mContentGroup").Children.Contains(Get<Group>("mConnectingPage"));
		public string Status => Get<Label>("mConnectionStatusLabel").Text;
		public MessagePopup Popup => Screen.Popup;
		#endregion

		#region Input
		public T Find<T>(Func<T, bool> _match) where T : Widget
		{
			// The hidden page is not under Screen.Root, so both pages are searched explicitly. The
			// popup is pushed last and so searched first. The search is depth-first, returns the
			// first match and throws if nothing matches.
			Stack<Widget> stack = new Stack<Widget>(new Widget[] { Screen.Root, Get<Group>("mLoginPage"), Get<Group>("mConnectingPage") });
			if (Popup != null)
				stack.Push(Popup);
			while (stack.Count > 0)
			{
				Widget widget = stack.Pop();
				if (widget is T match && _match(match))
					return match;
				if (widget is Group group)
					foreach (Widget child in group.Children)
						stack.Push(child);
			}
			throw new InvalidOperationException("No such widget");
		}

		public Button Button(string _strText) => Find<Button>(_b => _b.Text == _strText);

		public void Click(Widget _widget)
		{
			// Layout runs first so LayoutRect reflects the current arrangement. Move, down and up
			// then all land on the same centre point.
			Screen.Layout();
			Point center = _widget.LayoutRect.Center;
			Screen.OnMouseMove(center);
			Screen.OnMouseDown(center);
			Screen.OnMouseUp(center);
		}

		public void Type(string _strText)
		{
			foreach (char c in _strText)
				Screen.OnTextEntered(c);
		}

		public void LogIn(string _strUsername, string _strPassword, bool _bRememberMe = false)
		{
			// Clicking focuses the username box, and Tab then moves focus to the password box.
			Click(Get<EditBox>("mUsernameEditBox"));
			Type(_strUsername);
			Screen.OnKeyPress(Microsoft.Xna.Framework.Input.Keys.Tab);
			Type(_strPassword);
			if (_bRememberMe)
				Click(Find<CheckBox>(_c => true));
			Click(Button("Login"));
		}
		#endregion

		#region Servers and files
		public void StartMasterServer(int _iProtocol = 11)
		{
			string strUsers = Path.Combine(Home, "users.txt");
			// A single account: demo, password demo123, type User.
			File.WriteAllText(strUsers, "demo demo123 User\n");
			Process server = StartProcess("dotnet", Path.Combine(AppContext.BaseDirectory, "MasterServer.dll"), strUsers, "--protocol", _iProtocol.ToString());
			// The server's first stdout line is taken as the sign that it is ready.
			server.StandardOutput.ReadLine();
		}

		public void StartWebServer()
		{
			// -u keeps the output unbuffered. http.server logs each request on stderr, which feeds
			// WebLog. Up to 100 stdout lines are read while waiting for the "Serving" line.
			Process server = StartProcess("python3", "-u", "-m", "http.server", "80", "--bind", "127.0.0.1", "--directory", WebRoot);
			server.ErrorDataReceived += delegate(object _sender, DataReceivedEventArgs _e)
			{
				lock (mlProcesses)
					WebLog += _e.Data + "\n";
			};
			server.BeginErrorReadLine();
			for (int i = 0; i < 100 && !server.StandardOutput.ReadLine().StartsWith("Serving"); i++) { }
		}

		Process StartProcess(string _strFile, params string[] _args)
		{
			// Both streams are redirected; only the web server reads stderr.
			ProcessStartInfo info = new ProcessStartInfo(_strFile, _args) { RedirectStandardOutput = true, RedirectStandardError = true };
			Process process = Process.Start(info);
			mlProcesses.Add(process);
			return process;
		}

		public void WriteWebFile(string _strPath, byte[] _data)
		{
			string strPath = Path.Combine(WebRoot, _strPath);
			// _strPath may contain subfolders, so they are created first.
			Directory.CreateDirectory(Path.GetDirectoryName(strPath));
			File.WriteAllBytes(strPath, _data);
		}

		// An installed package: an executable with a real assembly version (a copy of xunit's) and,
		// for the client, a script that records its arguments one a line
		public static string Version => AssemblyName.GetAssemblyName(typeof(FactAttribute).Assembly.Location).Version.ToString();

		public static void InstallPackage(string _strFolder, string _strExe)
		{
			Directory.CreateDirectory(_strFolder);
			// Copying the xunit assembly gives the executable a real version equal to Version. An
			// existing file is overwritten.
			File.Copy(typeof(FactAttribute).Assembly.Location, Path.Combine(_strFolder, _strExe + ".exe"), true);
			// The client also gets an extension-less sh script that writes its arguments, one per
			// line, to args.txt in its own folder.
			if (_strExe == "CraftStudioClient")
				File.WriteAllText(Path.Combine(_strFolder, _strExe), "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
		}

		public static string WaitForFile(string _strPath)
		{
			// Polls up to 100 times at 50 ms, about 5 s. The extra sleep gives the writer time to
			// finish, and the result is trimmed text, or null if the file never appeared.
			for (int i = 0; i < 100 && !File.Exists(_strPath); i++)
				Thread.Sleep(50);
			Thread.Sleep(50);
			return File.Exists(_strPath) ? File.ReadAllText(_strPath).Trim() : null;
		}

		static void WriteScript(string _strPath, string _strBody)
		{
			File.WriteAllText(_strPath, "#!/bin/sh\n" + _strBody + "\n");
			// Owner read, write and execute, so the shell can run it from PATH.
			File.SetUnixFileMode(_strPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
		}
		#endregion

		public void Dispose()
		{
			foreach (Process process in mlProcesses)
			{
				// Kill(true) ends the whole process tree, and waiting for exit frees port 80
				// before the next test starts.
				process.Kill(true);
				process.WaitForExit();
			}
			Game?.Dispose();
			SynchronizationContext.SetSynchronizationContext(mTestContext);
			Console.SetError(mTestError);
		}
	}
}
