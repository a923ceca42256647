namespace Ixvonix.Common
{
    /// <summary>
    /// Sees each message first; setting retFlag stops the rest of the dispatch
    /// </summary>
    public delegate void RawMessageListener(MessageObject mo, out bool retFlag);

    /// <summary>
    /// Receives a text message
    /// </summary>
    public delegate void MessageListener(string text);

    /// <summary>
    /// Receives a text with its data
    /// </summary>
    public delegate void DataListener(string text, object data);

    /// <summary>
    /// Starts a work flow task
    /// </summary>
    public delegate bool WfTaskStarter(TaskInfo task);

    /// <summary>
    /// Receives the result of a work flow task
    /// </summary>
    public delegate bool WfTaskTerminator(int result, TaskInfo task);

    /// <summary>
    /// Receives a command for a work flow task
    /// </summary>
    public delegate bool WfCommand(TaskInfo task, WorkFlowCommandType cmd);

    /// <summary>
    /// Receives a published event
    /// </summary>
    public delegate void AppEventHandler(string sender, string eventName, object eventArgs);
}
