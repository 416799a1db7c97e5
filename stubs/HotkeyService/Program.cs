// Start of the stand-in hotkey service: dotnet run --project stubs/HotkeyService -- PORT
using System;
using System.Threading;

namespace ClientIPC
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port;
            if (args.Length != 1 || !int.TryParse(args[0], out port))
            {
                System.Console.WriteLine("Usage: dotnet run --project stubs/HotkeyService -- PORT");
                Environment.Exit(1);
                return;
            }
            HotkeyService service = new HotkeyService(port);
            Console.CancelKeyPress += (sender, e) => service.Stop();
            System.Console.WriteLine("Listening on 127.0.0.1:" + service.Port);
            System.Console.WriteLine("Type the key codes held down together, such as: 162 65");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                service.PressKeys(line);
            }
            // The end of standard input does not stop the service; Ctrl-C does.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
