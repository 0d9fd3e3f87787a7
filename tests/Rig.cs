// Test helper: the real Node in the stand-in host, pointed at a wallbox stand-in on 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using evrelia.Logic.GoECharger;
using LogicModule.Host;
using Wallbox;

namespace Tests
{
    internal sealed class Rig : IDisposable
    {
        /// <summary>
        /// GetTempFileName creates an empty file. The constructor then overwrites it with the given
        /// state lines, so passing no lines leaves an empty state file.
        /// </summary>
        public readonly string StateFile = Path.GetTempFileName();
        public readonly List<string> Writes = new List<string>();
        public readonly NodeHost Host;
        public readonly Node Node;
        public WallboxServer Box;

        public Rig(params string[] stateLines)
        {
            File.WriteAllLines(StateFile, stateLines);
            // Port 0 is passed on, and the port the box actually listens on is read back from
            // Box.Port for the node's Port parameter.
            Box = StartBox(0);
            Host = new NodeHost(StateFile);
            // Host.Node must be assigned before the Set calls, because Set looks up the named
            // property on Host.Node by reflection.
            Host.Node = Node = new Node(Host);
            Host.Set("IPAdresse", "127.0.0.1");
            Host.Set("Port", Box.Port.ToString());
        }

        public WallboxServer StartBox(int port)
        {
            WallboxServer box = new WallboxServer(port);
            // Adds here and TakeWrites lock the same list, so a write recorded while the test
            // reads the list is neither lost nor taken twice.
            box.Written = (address, value) =>
            {
                lock (Writes)
                {
                    Writes.Add(address + "=" + value);
                }
            };
            box.Start();
            return box;
        }

        /// <summary>
        /// Sets "Name=value" pairs and runs Execute once, as the host does for one input event.
        /// </summary>
        public void Run(params string[] pairs)
        {
            foreach (string pair in pairs)
            {
                // Splitting only at the first '=' keeps any later '=' inside the value.
                string[] parts = pair.Split('=', 2);
                Host.Set(parts[0], parts[1]);
            }
            Host.Execute();
        }

        public string[] TakeWrites()
        {
            lock (Writes)
            {
                string[] taken = Writes.ToArray();
                Writes.Clear();
                return taken;
            }
        }

        public void Dispose()
        {
            // The host is disposed first, so pending scheduled actions are dropped before the box
            // closes. The state file is deleted last.
            Host.Dispose();
            Box.Dispose();
            File.Delete(StateFile);
        }
    }
}
