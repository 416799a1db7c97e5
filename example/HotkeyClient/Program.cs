// Example: dotnet run --project example/HotkeyClient -- ADDRESS PORT
using System;
using System.Collections.Generic;
using System.Net;

namespace ClientIPC
{
    public static class Program
    {
        private const string USAGE = "Commands: register F COLD K1 K2 ... | update F COLD K1 K2 ... | unregister [F] | status | quit";

        public static int Main(string[] args)
        {
            IPAddress address;
            int port;
            // Exactly two arguments are accepted, an IP address and an integer port; anything else
            // prints the usage line and exits with code 1, as does a failed Connect, while
            // quitting or reaching the end of input exits with 0.
            if (args.Length != 2 || !IPAddress.TryParse(args[0], out address) || !int.TryParse(args[1], out port))
            {
                System.Console.WriteLine("Usage: dotnet run --project example/HotkeyClient -- ADDRESS PORT");
                return 1;
            }

            IPCSocket socket = new IPCSocket(address, port);
            socket.SetText = text => System.Console.WriteLine(text);
            socket.ShowMessageTip = (title, msg) => System.Console.WriteLine(title + ": " + msg);
            socket.OnHotkeyPressed = functionId => System.Console.WriteLine("Hotkey pressed: function " + functionId);
            socket.OnDisconned += () => System.Console.WriteLine("Disconnected from the service");
            if (!socket.Connect())
            {
                System.Console.WriteLine("Could not connect to " + address + ":" + port);
                return 1;
            }
            System.Console.WriteLine(USAGE);

            string line;
            // The loop ends at the end of input, when ReadLine gives null, or on a line that is
            // "quit" once trimmed; in both cases DisConnect runs before Main returns.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Runs of spaces or tabs give no empty words, and an empty line gives no words at
                // all, so Run returns false and the usage line is printed again.
                if (!Run(socket, line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)))
                {
                    System.Console.WriteLine(USAGE);
                }
            }
            socket.DisConnect();
            return 0;
        }

        /// <summary>
        /// Runs one command; false when it is not one, or a number in it doesn't parse.
        /// </summary>
        private static bool Run(IPCSocket socket, string[] words)
        {
            // Every word after the first must be an integer, and one that is not rejects the whole
            // line before the command name is checked, so "status x" gives false.
            List<int> numbers = new List<int>();
            for (int i = 1; i < words.Length; i++)
            {
                int number;
                if (!int.TryParse(words[i], out number))
                {
                    return false;
                }
                numbers.Add(number);
            }
            string command = words.Length > 0 ? words[0] : "";
            // The first number is the function, the second the cold time and the rest the keys, so
            // at least one key is needed: "register 1 0 162 65" gives function 1, cold time 0 and
            // keys [162, 65].
            if ((command == "register" || command == "update") && numbers.Count >= 3)
            {
                List<int> keys = numbers.GetRange(2, numbers.Count - 2);
                if (command == "register")
                {
                    // The return values of the socket calls are ignored here, so a command counts
                    // as run even if sending it failed.
                    socket.RegisterHotkey(new List<HotkeyRequestInfo> { new HotkeyRequestInfo("", numbers[0], keys, numbers[1], IPCUtils.GetTimeStampMs()) });
                }
                else
                {
                    socket.UpdateHotkey(numbers[0], keys, numbers[1]);
                }
            }
            else if (command == "unregister" && numbers.Count == 1)
            {
                socket.UnRegisterHotkey(numbers[0]);
            }
            else if (command == "unregister" && numbers.Count == 0)
            {
                // With no number, the overload without an argument is called; the tests expect it
                // to drop every function the client still holds.
                socket.UnRegisterHotkey();
            }
            else if (command == "status" && numbers.Count == 0)
            {
                System.Console.WriteLine("IsRegisterSuccess: " + socket.IsRegisterSuccess);
            }
            else
            {
                return false;
            }
            return true;
        }
    }
}
