// Stand-in for the logic-module host's SDK: the base class that every logic node derives from.
using LogicModule.ObjectModel;

namespace LogicModule.Nodes.Helpers
{
    public abstract class LogicNodeBase
    {
        protected LogicNodeBase(INodeContext context)
        {
        }

        /// <summary>
        /// Run by the host after it has set the inputs of this call.
        /// </summary>
        public abstract void Execute();
    }
}
