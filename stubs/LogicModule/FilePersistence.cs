// Stand-in for the logic-module host's persistence: stored values as key=value lines in one file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;

namespace LogicModule.Host
{
    public class FilePersistence : IPersistenceService
    {
        private readonly string path;

        public FilePersistence(string path)
        {
            this.path = path;
        }

        public string GetValue(LogicNodeBase node, string key)
        {
            string prefix = key + "=";
            string line = Access(ReadLines).FirstOrDefault(l => l.StartsWith(prefix, StringComparison.Ordinal));
            return line == null ? null : line.Substring(prefix.Length);
        }

        public void SetValue(LogicNodeBase node, string key, string value)
        {
            Access(() =>
            {
                List<string> lines = ReadLines().Where(l => !l.StartsWith(key + "=", StringComparison.Ordinal)).ToList();
                lines.Add(key + "=" + value);
                File.WriteAllLines(path, lines);
                return lines;
            });
        }

        private List<string> ReadLines()
        {
            return File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        }

        private List<string> Access(Func<List<string>> work)
        {
            try
            {
                return work();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new CommunicationException("Zustandsdatei nicht erreichbar: " + path, ex);
            }
        }
    }
}
