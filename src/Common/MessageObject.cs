/*
 * Carries one message of any kind, and each constructor sets Type to match the fields it fills.
 * The constructors chain. The task ones pass through the data constructor, so the TaskInfo lands
 * in ValueObject with a one-element ReceiverList and a null Text. The event constructor passes
 * through the text constructor, so the event name goes in Text, its arguments in ValueObject, and
 * ReceiverList is empty. XmlInclude lets XmlSerializer write a TaskInfo held in the object-typed
 * ValueObject.
 */
using System;
using System.Xml.Serialization;
using Ixvonix.MessageService;

namespace Ixvonix.Common
{
    /// <summary>
    /// A message as it travels through the queues and the off-line store
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(TaskInfo))]
    public class MessageObject
    {
        public MessageType Type;
        public string Sender;
        public string Text;
        public object ValueObject;
        public WorkFlowCommandType Cmd;
        public string[] ReceiverList;

        #region Contructors
        /// <summary>
        /// XmlSerializer needs this parameterless constructor. It leaves Type at its default,
        /// Message, and gives an empty rather than a null ReceiverList.
        /// </summary>
        public MessageObject()
        {
            ReceiverList = new string[] { };
        }

        /// <summary>
        /// An event, broadcast to every user
        /// </summary>
        public MessageObject(string sender, string eventName, object eventArgs)
            : this(new string[] { }, sender, eventName, eventArgs)
        {
            // The chained constructor runs first and sets Message, so this line overwrites it with
            // Event.
            Type = MessageType.Event;
        }

        public MessageObject(string[] receivers, string sender, string text)
        {
            Type = MessageType.Message;
            ReceiverList = receivers;
            Sender = sender;
            Text = text;
        }

        public MessageObject(string[] receivers, string sender, string text, object data)
            : this(receivers, sender, text)
        {
            Type = MessageType.MessageWithValue;
            ValueObject = data;
        }

        public MessageObject(string receiver, string sender, TaskInfo task)
            : this(new string[] { receiver }, sender, null, task)
        {
            // The chain last set MessageWithValue, so this line is what makes the final Type
            // WorkFlowTaskStarter.
            Type = MessageType.WorkFlowTaskStarter;
        }

        /// <summary>
        /// The result of a task: task.Result is 1 for true, 0 for false
        /// </summary>
        public MessageObject(string receiver, string sender, bool result, TaskInfo task)
            : this(new string[] { receiver }, sender, null, task)
        {
            Type = MessageType.WorkFlowTaskTerminator;
            // This changes the caller's own TaskInfo, the same object ValueObject refers to, so
            // true gives Result 1 and false gives Result 0.
            task.Result = result ? 1 : 0;
        }

        public MessageObject(string receiver, string sender, TaskInfo task, WorkFlowCommandType cmd)
            : this(new string[] { receiver }, sender, null, task)
        {
            Type = MessageType.WorkFlowCommand;
            // Only this constructor sets Cmd. Every other kind leaves it at Start, the enum's
            // default.
            Cmd = cmd;
        }
        #endregion
    }
}
