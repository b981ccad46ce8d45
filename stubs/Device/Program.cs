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
  tap <id>                  tap a view (by id, text, label or <image>)
  type <id> <text>          type text into a view (""label with spaces"" in quotes)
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
  autofill                  what the app handed back to that form
  clipboard                 print the clipboard
  intents                   print the intents handed to other apps
  log                       print the device log (Log.*, App Center crashes)
  screen                    print the screen again
  quit";

    static int Main(string[] args)
    {
        string dataDir = Path.Combine(Environment.CurrentDirectory, "device-data");
        bool mounted = true;
        var prefs = new Dictionary<string, string>();
        var keychains = new List<(string name, string password)>();
        var entries = new List<(string keychain, string[] fields)>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--data": dataDir = Path.GetFullPath(args[++i]); break;
                case "--unmounted": mounted = false; break;
                case "--keychain":
                    string[] keychain = args[++i].Split('=', 2);
                    keychains.Add((keychain[0], keychain.Length > 1 ? keychain[1] : ""));
                    break;
                case "--entry":
                    string[] entry = args[++i].Split('=', 2);
                    entries.Add((entry[0], entry.Length > 1 ? entry[1].Split(',') : new string[0]));
                    break;
                case "--pref":
                    string[] pair = args[++i].Split('=', 2);
                    prefs[pair[0]] = pair.Length > 1 ? pair[1] : "";
                    break;
                default:
                    Console.WriteLine("usage: Device [--data DIR] [--unmounted] [--pref KEY=VALUE]... [--keychain NAME=PASSWORD [--entry NAME=TITLE,USER,PASSWORD[,URL]]...]...");
                    Console.WriteLine(HELP);
                    return 2;
            }
        }

        foreach (var (name, password) in keychains)
            CopyKeychain(Path.Combine(dataDir, "files"), name, password, entries.FindAll(e => e.keychain == name).ConvertAll(e => e.fields));
        Device.Start(typeof(Galvira.StartActivity).Assembly, dataDir, mounted, prefs);
        // Without the local cloud server the phone has no network, so nothing calls a real host.
        Device.NetworkAvailable = prefs.ContainsKey("CloudServer");
        Settle();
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
                Settle();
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
            case "tap": Device.Tap(Quoted(line, out _)); return null;
            case "type": Device.Type(Quoted(line, out string text), text); return null;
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
            case "autofill": return words.Length == 1 ? Device.AutofillResult ?? "no autofill request waits" : Device.RequestAutofill(Arg(1));
            case "clipboard": return "clipboard: " + Device.Clipboard;
            case "intents": return string.Join(Environment.NewLine, Device.SentIntents);
            case "log": lock (Device.Log) return string.Join(Environment.NewLine, Device.Log);
            case "help": return HELP;
            default: throw new ArgumentException("unknown command; type help");
        }
    }

    /// <summary>A keychain copied onto the phone, one Password entry a record (title, username, password,
    /// url). A keychain already on the phone stays as it is.</summary>
    static void CopyKeychain(string folder, string name, string password, List<string[]> records)
    {
        if (File.Exists(Path.Combine(folder, name + ".spm")))
            return;
        string[] keys = { "username", "password", "url" };
        KeychainFiles.Make(folder, name, password, records.ConvertAll(record =>
        {
            var data = new Dictionary<string, string>();
            for (int i = 1; i < record.Length && i <= keys.Length; i++)
                data[keys[i - 1]] = record[i];
            return (Quatetec.Encryption.Keychain.GenericEntry.EntryType.Password, record[0], data);
        }));
    }

    /// <summary>Lets the work the app started on worker threads (opening a keychain, cloud requests) report
    /// back through the UI loop before the screen is printed.</summary>
    static void Settle()
    {
        Device.Idle();
        for (int i = 0; i < 8; i++)
        {
            System.Threading.Thread.Sleep(100);
            Device.Idle();
        }
    }

    /// <summary>The command's first argument, in double quotes when it has spaces (a form's label: "User name");
    /// rest is what follows it.</summary>
    static string Quoted(string line, out string rest)
    {
        string args = line.Substring(line.IndexOf(' ') + 1).Trim();
        if (line.IndexOf(' ') < 0 || args.Length == 0) throw new ArgumentException("missing argument; type help");
        int end = args.StartsWith('"') ? args.IndexOf('"', 1) : -1;
        string first = end > 0 ? args.Substring(1, end - 1) : args.Split(' ', 2)[0];
        rest = (end > 0 ? args.Substring(end + 1) : args.Substring(first.Length)).Trim();
        return first;
    }
}

/// <summary>Keychain files made with the program's own Keychain class, as a phone would hold them
/// (the device's keychains and the tests' data).</summary>
public static class KeychainFiles
{
    public static string Make(string folder, string name, string password,
        IEnumerable<(Quatetec.Encryption.Keychain.GenericEntry.EntryType type, string title, Dictionary<string, string> data)> entries)
    {
        Directory.CreateDirectory(folder);
        var keychain = new Quatetec.Encryption.Keychain();
        keychain.Create();
        keychain.FullPath = Path.Combine(folder, name + ".spm");
        var header = keychain.GetHeader();
        byte[] derived = header._DerivePassword(System.Text.Encoding.UTF8.GetBytes(password), header.Salt, header.Rounds);
        header.SetPassword(derived);
        keychain.GetInfoCache().SetPassword(derived);
        header.Save(true);
        keychain.GetInfoCache().Save(true);
        foreach (var (type, title, data) in entries)
        {
            var entry = new Quatetec.Encryption.Keychain.GenericEntry(type) { Title = title };
            foreach (var pair in data)
                entry.SetData(pair.Key, pair.Value);
            keychain.AttachEntry(entry);
            entry.Save(true);
        }
        return keychain.FullPath;
    }
}
