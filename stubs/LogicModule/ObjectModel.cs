// Stand-in for the logic-module host's SDK: node context, services and member attributes.
using System;
using LogicModule.Nodes.Helpers;

namespace LogicModule.ObjectModel
{
    public interface INodeContext
    {
        T GetService<T>();
    }

    public interface IPersistenceService
    {
        string GetValue(LogicNodeBase node, string key);

        void SetValue(LogicNodeBase node, string key, string value);
    }

    public interface ISchedulerService
    {
        /// <summary>
        /// Runs the action once after the delay, outside Execute.
        /// </summary>
        SchedulerToken InvokeIn(TimeSpan delay, Action action);
    }

    public class SchedulerToken
    {
    }

    /// <summary>
    /// Thrown by a host service that cannot reach its storage.
    /// </summary>
    public class CommunicationException : Exception
    {
        public CommunicationException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public abstract class NodeMemberAttribute : Attribute
    {
        public int DisplayOrder { get; set; }

        public bool IsDefaultShown { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParameterAttribute : NodeMemberAttribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class InputAttribute : NodeMemberAttribute
    {
        public bool IsInput { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutputAttribute : NodeMemberAttribute
    {
    }
}
