// Starts the wallbox stand-in: Wallbox PORT [ADDRESS=VALUE ...], printing each register written.
using System;
using System.Threading;

namespace Wallbox
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Aufruf: Wallbox PORT [ADRESSE=WERT ...]");
                return 2;
            }
            WallboxServer server = new WallboxServer(int.Parse(args[0]));
            for (int i = 1; i < args.Length; i++)
            {
                string[] pair = args[i].Split('=');
                server.Set(int.Parse(pair[0]), long.Parse(pair[1]));
            }
            server.Written = (address, value) => Console.WriteLine("write " + address + "=" + value);
            server.Start();
            Console.WriteLine("Wallbox-Simulator auf 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
