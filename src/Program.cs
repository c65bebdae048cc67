using System;
using System.Diagnostics;
using System.IO;
using SDL2;

namespace CraftStudioLauncher
{
#if WINDOWS || LINUX
	/// <summary>
	/// The main class.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			if (args.Length > 0)
			{
				String exePath = Path.Combine(NuclearWinter.NuclearGame.ApplicationDataFolderPath, "CraftStudio", "CraftStudioClient", "CraftStudioClient");
				if (SDL.SDL_GetPlatform() == "Windows")
				{
					exePath += ".exe";
				}
				else
				{
					// *nix shells might die if the client's exe lacks execution rights...
					// Just run a chmod, silly but effective.
					Process.Start("chmod", "u+x \"" + exePath + "\"").WaitForExit();
				}
				Process.Start(exePath, args);
			}
			else
			{
				using (var game = new CraftStudioLauncher())
					game.Run();
			}
		}
	}
#endif
}
