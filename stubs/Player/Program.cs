// Stand-in for the Unity player, written from the game's needs: starts the game through PlayerHost and takes typed commands
// (wait S, look, click TEXT, key NAME, hold NAME, release NAME, wheel N, quit) from standard input, one a line.
// The game reads its own arguments (Environment.GetCommandLineArgs), e.g. -pocketDataDir /abs/dir.
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    static int Main(string[] args)
    {
        PlayerHost.Start(Assembly.Load("Pocket"), null, args);
        string line;
        while (!PlayerHost.QuitRequested && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            int cut = line.IndexOf(' ');
            string cmd = cut < 0 ? line : line.Substring(0, cut), arg = cut < 0 ? "" : line.Substring(cut + 1).Trim();
            try
            {
                switch (cmd)
                {
                    case "": break;
                    case "wait": PlayerHost.Wait(float.Parse(arg, CultureInfo.InvariantCulture)); break;
                    case "look": foreach (var s in ScreenReader.Look()) Console.WriteLine(s); break;
                    case "click": if (!ScreenReader.Click(arg)) Console.WriteLine("no button matches: " + arg); break;
                    case "key": PlayerHost.Press(Key(arg)); PlayerHost.Frame(); break;
                    case "hold": PlayerHost.Hold(Key(arg)); PlayerHost.Frame(); break;
                    case "release": PlayerHost.Release(Key(arg)); PlayerHost.Frame(); break;
                    case "wheel": PlayerHost.Wheel(float.Parse(arg, CultureInfo.InvariantCulture)); PlayerHost.Frame(); break;
                    case "quit": Application.Quit(); break;
                    default: Console.WriteLine("unknown command: " + cmd); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                Console.WriteLine("bad argument: " + arg);
            }
        }
        // Closing the player ends the game as Unity does: OnApplicationQuit reaches every behaviour.
        Application.Quit();
        return 0;
    }

    static KeyCode Key(string name) => Enum.Parse<KeyCode>(name, true);
}
