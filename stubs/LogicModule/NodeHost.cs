// Stand-in for the logic-module host program: gives a node its services, sets its inputs and
// parameters from text, runs Execute and scheduled actions under one lock, and lists its outputs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using LogicModule.Nodes.Helpers;
using LogicModule.ObjectModel;
using LogicModule.ObjectModel.TypeSystem;

namespace LogicModule.Host
{
    public class NodeHost : INodeContext, ITypeService, ISchedulerService, IDisposable
    {
        private readonly object gate = new object();
        private readonly HashSet<Timer> timers = new HashSet<Timer>();
        private readonly FilePersistence persistence;

        public NodeHost(string stateFile)
        {
            persistence = new FilePersistence(stateFile);
        }

        public LogicNodeBase Node { get; set; }

        public T GetService<T>()
        {
            if (persistence is T)
            {
                return (T)(object)persistence;
            }
            return this is T ? (T)(object)this : default(T);
        }

        public StringValueObject CreateString(string type, string name, string defaultValue)
        {
            return new StringValueObject(defaultValue);
        }

        public IntValueObject CreateInt(string type, string name, int defaultValue)
        {
            return new IntValueObject(defaultValue);
        }

        public BoolValueObject CreateBool(string type, string name, bool defaultValue)
        {
            return new BoolValueObject(defaultValue);
        }

        public DoubleValueObject CreateDouble(string type, string name, double defaultValue)
        {
            return new DoubleValueObject(defaultValue);
        }

        public SchedulerToken InvokeIn(TimeSpan delay, Action action)
        {
            lock (gate)
            {
                Timer timer = null;
                timer = new Timer(state =>
                {
                    lock (gate)
                    {
                        timer.Dispose();
                        if (timers.Remove(timer))
                        {
                            action();
                        }
                    }
                });
                timers.Add(timer);
                timer.Change(delay, Timeout.InfiniteTimeSpan);
                return new SchedulerToken();
            }
        }

        /// <summary>
        /// Sets an input or parameter by its property name; it counts as set for the next Execute.
        /// </summary>
        public void Set(string name, string text)
        {
            PropertyInfo property = Node.GetType().GetProperty(name);
            if (property == null || (property.GetCustomAttribute<ParameterAttribute>() == null && property.GetCustomAttribute<InputAttribute>() == null))
            {
                throw new ArgumentException("Unbekannter Eingang oder Parameter: " + name);
            }
            lock (gate)
            {
                ((ValueObject)property.GetValue(Node)).Parse(text);
            }
        }

        public void Execute()
        {
            lock (gate)
            {
                try
                {
                    Node.Execute();
                }
                finally
                {
                    foreach (PropertyInfo property in Node.GetType().GetProperties())
                    {
                        if (property.GetValue(Node) is ValueObject value)
                        {
                            value.WasSet = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every output as "Name=value", in DisplayOrder.
        /// </summary>
        public IList<string> Outputs()
        {
            lock (gate)
            {
                return Node.GetType().GetProperties()
                    .Where(p => p.GetCustomAttribute<OutputAttribute>() != null)
                    .OrderBy(p => p.GetCustomAttribute<OutputAttribute>().DisplayOrder)
                    .Select(p => p.Name + "=" + p.GetValue(Node))
                    .ToList();
            }
        }

        /// <summary>
        /// Unloads the node: scheduled actions that have not run yet never run.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                foreach (Timer timer in timers)
                {
                    timer.Dispose();
                }
                timers.Clear();
            }
        }
    }
}
