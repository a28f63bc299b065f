// The host's part: starts the app on the Android stand-in, then takes a user's actions from standard input, one a
// line, and prints the screen after each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Host;

namespace SeldeTor.Phone
{
    public static class Program
    {
        /// <summary>
        /// Prints the first screen once the app has started, then handles one command per input
        /// line until "quit" or end of input, and stops the device either way.
        /// </summary>
        public static void Main()
        {
            // The app's own console output goes to standard error, as to a phone's log; the screens to standard output.
            TextWriter screen = Console.Out;
            // The redirect comes before Device.Start, so anything the app writes while it starts
            // also goes to standard error; screen keeps the real standard output.
            Console.SetOut(Console.Error);
            Device.Start(typeof(SeldeTor.Droid.SplashActivity).Assembly);
            screen.Write(Device.Screen());
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splits into at most three parts: the command, one argument, and the rest kept
                // whole with its spaces. For example, "type name John Smith" gives ["type",
                // "name", "John Smith"].
                string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                // The quit line is not echoed, and the loop ends before Device.Stop.
                if (words[0] == "quit")
                    break;
                screen.WriteLine("> " + line.Trim());
                try
                {
                    Run(words);
                }
                catch (Exception e)
                {
                    // An ArgumentException, such as the unknown-command one from Run, shows only
                    // its message. Other exceptions also show their type name, for example a
                    // FormatException from int.Parse, or an IndexOutOfRangeException when an
                    // argument is missing.
                    screen.WriteLine("error: " + (e is ArgumentException ? "" : e.GetType().Name + ": ") + e.Message);
                }
                // The screen is printed even after an error, so every command gets a screen.
                screen.Write(Device.Screen());
            }
            Device.Stop();
        }

        static void Run(string[] words)
        {
            // Null when the command has no argument.
            string arg = words.Length > 1 ? words[1] : null;
            switch (words[0])
            {
                case "screen": break;
                case "tap": Device.Tap(arg); break;
                case "longtap": Device.LongTap(arg); break;
                case "type": Device.Type(arg, words.Length > 2 ? words[2] : ""); break;
                case "pull": Device.Pull(arg); break;
                case "enter": Device.Enter(arg); break;
                case "item":
                    // The third part holds a position and optional text. "item list 3 Delete"
                    // calls Item("list", 3, "Delete"), and "item list 3" calls Item("list", 3).
                    string[] at = words[2].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                    if (at.Length > 1)
                        Device.Item(arg, int.Parse(at[0]), at[1]);
                    else
                        Device.Item(arg, int.Parse(at[0]));
                    break;
                case "drag":
                    // "drag list 0 4" calls Drag("list", 0, 4); any words after the second number
                    // are ignored.
                    string[] positions = words[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    Device.Drag(arg, int.Parse(positions[0]), int.Parse(positions[1]));
                    break;
                case "menu": Device.Menu(arg); break;
                case "dialog": Device.Dialog(arg); break;
                case "back": Device.Back(); break;
                case "notif": Device.Notif(int.Parse(arg)); break;
                case "push":
                    // All words after the command are split into key=value pairs. "push type=chat
                    // id=7" gives {type: chat, id: 7}. A word without "=" gets an empty value, and
                    // a repeated key makes ToDictionary throw an ArgumentException.
                    Dictionary<string, string> data = string.Join(" ", words.Skip(1)).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                        .Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
                    Device.Push(data);
                    break;
                // WaitIdle runs before the screen is printed, so the work the switch triggers has
                // settled by then.
                case "offline": Device.Online = false; Device.WaitIdle(); break;
                case "online": Device.Online = true; Device.WaitIdle(); break;
                case "wait": Device.WaitIdle(); break;
                default: throw new ArgumentException("unknown command " + words[0]);
            }
        }
    }
}
