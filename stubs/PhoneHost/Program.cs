// The start: plays the phone's part for the app. Arguments name the storage folder, whether the phone is the
// emulator, and the old phones in reach with their options; commands come from standard input, and the
// visible screen is printed after each change. A command waits up to ten seconds for what it acts on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using Stubs;

internal static class Program
{
    private const string Usage =
        "usage: PhoneHost [--storage DIR] [--emulator] [--phone NAME [address=AA:BB:CC:DD:EE:FF] [vcf=FILE]\n" +
        "       [provider=TEXT] [pbap=no] [passcode=TEXT] [drop=N] [delay=MS]]...\n" +
        "commands: tap NAME | type NAME TEXT | back | ok | cancel | pair DEVICE | bluetooth on|off";

    private static int Main(string[] args)
    {
        string storage = Path.Combine(Path.GetTempPath(), "SwitchAppPhone");
        bool emulator = false;
        var phones = new List<OldPhone>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--storage" && i + 1 < args.Length) storage = args[++i];
            else if (args[i] == "--emulator") emulator = true;
            else if (args[i] == "--phone" && i + 1 < args.Length) phones.Add(new OldPhone(args[++i], string.Format("00:11:22:33:44:{0:X2}", phones.Count + 1)));
            else if (phones.Count == 0 || !Configure(phones[phones.Count - 1], args[i]))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }

        var phone = Phone.Launch(typeof(Switch.App).Assembly, storage, emulator, phones.ToArray());
        var output = new object();
        phone.ScreenChanged += screen => { lock (output) Console.Write("----\n" + screen); };
        phone.Refused += reason => { lock (output) Console.WriteLine("! " + reason); };
        string line;
        while (!phone.Closed && (line = Console.ReadLine()) != null)
        {
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string command = words.Length > 0 ? words[0] : "";
            string argument = words.Length > 1 ? line.Trim().Substring(command.Length).Trim() : "";
            if (command == "tap" && words.Length == 2 && WaitFor(phone, "\n" + argument)) phone.Tap(argument);
            else if (command == "type" && words.Length >= 2 && WaitFor(phone, "\n" + words[1])) phone.Type(words[1], words.Length > 2 ? words[2] : "");
            else if (command == "back") phone.Back();
            else if (command == "pair" && WaitFor(phone, "[Bluetooth settings]")) phone.Pair(argument);
            else if (command == "bluetooth" && (argument == "on" || argument == "off")) phone.SetBluetooth(argument == "on");
            else if (command == "ok" || command == "cancel")
            {
                if (!WaitFor(phone, "[message box]") || !phone.Answer(command == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel))
                    lock (output) Console.WriteLine("! no message box is open");
            }
            else if (command != "")
                lock (output) Console.WriteLine("! " + Usage);
            Thread.Sleep(200);
        }
        phone.Dispose();
        return 0;
    }

    private static bool WaitFor(Phone phone, string text)
    {
        try
        {
            phone.WaitFor(text, 10000);
        }
        catch (Exception e) when (e is TimeoutException || e is InvalidOperationException)
        {
        }
        return !phone.Closed;
    }

    private static bool Configure(OldPhone phone, string option)
    {
        int equals = option.IndexOf('=');
        string key = equals > 0 ? option.Substring(0, equals) : option, value = option.Substring(equals + 1);
        switch (key)
        {
            case "address": phone.Address = value; break;
            case "vcf": phone.VCards = OldPhone.ReadVcf(value); break;
            case "provider": phone.Provider = value; break;
            case "pbap": phone.OffersPbap = value != "no"; break;
            case "passcode": phone.Passcode = value; break;
            case "drop": phone.DropAfter = int.Parse(value); break;
            case "delay": phone.MillisecondsPerVCard = int.Parse(value); break;
            default: return false;
        }
        return true;
    }
}
