namespace Ixvonix.MessageService
{
    /// <summary>
    /// Kind of a MessageObject. It stands in this namespace rather than in Common,
    /// since System.Messaging has a MessageType of its own.
    /// </summary>
    public enum MessageType
    {
        Message,
        MessageWithValue,
        WorkFlowTaskStarter,
        WorkFlowTaskTerminator,
        WorkFlowCommand,
        Event
    }
}
