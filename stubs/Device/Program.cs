// The start: a console program that plays the phone. It creates the app's [Application] class,
// launches its MainLauncher activity through the Android host stand-in, prints the screen after
// each command and reads commands from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using AndroidHost;

static class Program
{
    const string HELP = @"Commands:
  tap <id>                  tap a view
  type <id> <text>          type text into a view
  row <list-id> <n>         pick row n of a list
  long <list-id> <n>        long-press row n of a list (context menu)
  menu                      open the options menu
  choose <item>             choose a menu item (id or title)
  button <text>             press a dialog button
  item <n>                  pick item n of a dialog
  back                      the back key
  screen off|on             the screen goes off or on
  wait <ms>                 let time pass on the device clock
  finger good|bad           touch the fingerprint sensor
  autofill <domain>         another app asks to fill its login form
  clipboard                 print the clipboard
  intents                   print the intents handed to other apps
  screen                    print the screen again
  quit";

    static int Main(string[] args)
    {
        string dataDir = Path.Combine(Environment.CurrentDirectory, "device-data");
        bool mounted = true;
        var prefs = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--data": dataDir = Path.GetFullPath(args[++i]); break;
                case "--unmounted": mounted = false; break;
                case "--pref":
                    string[] pair = args[++i].Split('=', 2);
                    prefs[pair[0]] = pair.Length > 1 ? pair[1] : "";
                    break;
                default:
                    Console.WriteLine("usage: Device [--data DIR] [--unmounted] [--pref KEY=VALUE]...");
                    Console.WriteLine(HELP);
                    return 2;
            }
        }

        Device.Start(typeof(Galvira.StartActivity).Assembly, dataDir, mounted, prefs);
        Device.Idle();
        Console.WriteLine(Device.Dump());

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0)
                continue;
            if (line == "quit" || line == "exit")
                break;
            try
            {
                string output = Run(line);
                Device.Idle();
                if (output != null)
                    Console.WriteLine(output);
            }
            catch (Exception ex)
            {
                Console.WriteLine("! " + ex.Message);
            }
            Console.WriteLine(Device.Dump());
        }
        Device.Stop();
        return 0;
    }

    static string Run(string line)
    {
        string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string Arg(int n) => words.Length > n ? words[n] : throw new ArgumentException("missing argument; type help");
        switch (words[0])
        {
            case "tap": Device.Tap(Arg(1)); return null;
            case "type": Device.Type(Arg(1), words.Length > 2 ? words[2] : ""); return null;
            case "row": Device.PickRow(Arg(1), int.Parse(Arg(2))); return null;
            case "long": Device.LongPress(Arg(1), int.Parse(Arg(2))); return null;
            case "menu": Device.OpenOptionsMenu(); return null;
            case "choose": Device.ChooseMenuItem(line.Substring(7).Trim()); return null;
            case "button": Device.DialogButton(line.Substring(7).Trim()); return null;
            case "item": Device.DialogItem(int.Parse(Arg(1))); return null;
            case "back": Device.Back(); return null;
            case "screen":
                if (words.Length == 1) return null;
                if (Arg(1) == "off") Device.ScreenOff(); else Device.ScreenOn();
                return null;
            case "wait": Device.AdvanceTime(long.Parse(Arg(1))); return null;
            case "finger": Device.Finger(Arg(1) == "good"); return null;
            case "autofill": return Device.RequestAutofill(Arg(1));
            case "clipboard": return "clipboard: " + Device.Clipboard;
            case "intents": return string.Join(Environment.NewLine, Device.SentIntents);
            case "help": return HELP;
            default: throw new ArgumentException("unknown command; type help");
        }
    }
}
