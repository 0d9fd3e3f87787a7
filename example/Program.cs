// Does the host's part for one node: Example STATEFILE [Name=value ...], then reads standard input.
// A line of Name=value pairs sets them and runs Execute once; "wait N" lets N seconds pass.
// After either, every output is printed as Name=value.
using System;
using System.Globalization;
using System.Threading;
using evrelia.Logic.GoECharger;
using LogicModule.Host;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Aufruf: Example ZUSTANDSDATEI [Name=Wert ...]");
                return 2;
            }
            using (NodeHost host = new NodeHost(args[0]))
            {
                host.Node = new Node(host);
                // Pairs after the state file are the node's configuration, set before its first
                // scheduled tick, so the node never reaches for its default address.
                Apply(host, args[1..]);
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 2 && words[0] == "wait")
                    {
                        Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
                    }
                    else
                    {
                        Apply(host, words);
                        host.Execute();
                    }
                    foreach (string output in host.Outputs())
                    {
                        Console.WriteLine(output);
                    }
                }
            }
            return 0;
        }

        private static void Apply(NodeHost host, string[] pairs)
        {
            foreach (string pair in pairs)
            {
                int split = pair.IndexOf('=');
                try
                {
                    host.Set(split < 0 ? pair : pair.Substring(0, split), split < 0 ? "" : pair.Substring(split + 1));
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(pair + ": " + ex.Message);
                }
            }
        }
    }
}
