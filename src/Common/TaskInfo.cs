using System;

namespace Ixvonix.Common
{
    /// <summary>
    /// A work flow task, handed between the server and the clients
    /// </summary>
    [Serializable]
    public class TaskInfo
    {
        // 1 for true, 0 for false, set when a client sends the task's result
        public int Result;
    }

    public enum WorkFlowCommandType
    {
        Start,
        Suspend,
        Resume,
        Stop
    }
}
