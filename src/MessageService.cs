/*
 * Acts as the in-process endpoint named "<server>": it registers itself with MessageServer under
 * that name so messages addressed to it reach Handler directly instead of an MSMQ queue. Handler
 * dispatches by message type to public delegate fields, or for named events to per-name handlers
 * in eventListeners. Its send methods build MessageObjects with "<server>" as sender and hand them
 * to the MessageServer given in the constructor, which issues to the listed receivers or
 * broadcasts to all registered names.
 */
using System;
using System.Collections.Generic;
using Ixvonix.Common;

namespace Ixvonix.MessageService
{
    public class MessageService
    {
        public MessageServer server;

        // Name of server
        public static string serverName = "<server>";

        // Event listeners
        private Dictionary<string, AppEventHandler> eventListeners;

        /// <summary>
        /// Delegate fields set by the host; when a field is null, Handler skips that message type
        /// and returns true.
        /// </summary>
        public MessageListener messageListener = null;
        public DataListener dataListener = null;
        public WfTaskStarter wts = null;
        public WfTaskTerminator wtt = null;
        public WfCommand wcd = null;

        /// <summary>
        /// service is set before AddUser because adding a name flushes its offline messages through
        /// _send, which calls service.Handler for the server name.
        /// </summary>
        public MessageService(MessageServer server)
        {
            eventListeners = new Dictionary<string, AppEventHandler>();

            this.server = server;
            MessageServer.service = this;
            this.server.AddUser(serverName, serverName);
        }

        public bool Handler(MessageObject mo)
        {
            bool retval = true;

            if (mo.Type == MessageType.Message)
            {
                if (messageListener != null)
                    messageListener(mo.Text);
            }
            else if (mo.Type == MessageType.MessageWithValue)
            {
                // Example: text total with value 5 reaches the listener as "total[5]".
                if (messageListener != null)
                    messageListener(mo.Text + "[" + mo.ValueObject.ToString() + "]");
            }
            else if (mo.Type == MessageType.WorkFlowTaskStarter)
            {
                if (wts != null)
                    retval = wts((TaskInfo)mo.ValueObject);
            }
            else if (mo.Type == MessageType.WorkFlowTaskTerminator)
            {
                if (wtt != null)
                {
                    // The task's own Result is passed as the result argument.
                    TaskInfo task = (TaskInfo)mo.ValueObject;

                    retval = wtt(task.Result, task);
                }
            }
            else if (mo.Type == MessageType.WorkFlowCommand)
            {
                if (wcd != null)
                    retval = wcd((TaskInfo)mo.ValueObject, mo.Cmd);
            }
            else if (mo.Type == MessageType.Event)
            {
                if (eventListeners != null)
                    fireEvent(mo.Sender, mo.Text, mo.ValueObject);
            }

            return retval;
        }

        // 根据事件名触发事件Handler
        private void fireEvent(string sender, string eventName, object eventArgs)
        {
            try
            {
                if (eventListeners.ContainsKey(eventName))
                {
                    AppEventHandler listener = eventListeners[eventName];
                    // Exceptions from any handler end in the catch below and are dropped.
                    listener.Invoke(sender, eventName, eventArgs);
                }
            }
            catch { }
        }

        /// <summary>
        /// 发布事件
        /// </summary>
        /// <param name="sender">事件发送者</param>
        /// <param name="eventName">事件名</param>
        /// <param name="eventArgs">事件参数</param>
        public void PublishEvent(string sender, string eventName, object eventArgs)
        {
            try
            {
                MessageObject mo = new MessageObject(sender, eventName, eventArgs);
                server.Broadcast(mo);
            }
            catch { }
        }

        /// <summary>
        /// 订阅事件
        /// </summary>
        /// <param name="eventName">事件名</param>
        /// <param name="handler">事件处理方法</param>
        public void SubscribeEvent(string eventName, AppEventHandler handler)
        {
            try
            {
                if (eventListeners.ContainsKey(eventName))
                    eventListeners[eventName] = (AppEventHandler)System.Delegate.Combine(eventListeners[eventName], handler);
                else
                    eventListeners.Add(eventName, handler);
            }
            catch { }
        }

        /// <summary>
        /// 取消订阅
        /// </summary>
        /// <param name="eventName">事件名</param>
        /// <param name="handler">事件处理方法</param>
        public void UnSubscribeEvent(string eventName, AppEventHandler handler)
        {
            try
            {
                if (eventListeners.ContainsKey(eventName))
                    eventListeners[eventName] = (AppEventHandler)System.Delegate.Remove(eventListeners[eventName], handler);
            }
            catch { }
        }

        // Send message using default server
        public bool SendMessage(string text, params string[] receivers)
        {
            bool retval = true;

            try
            {
                MessageObject mo = new MessageObject(receivers, "<server>", text);

                // Null or empty receivers means broadcast to every registered name, this service's
                // own included; the result is then true whenever nothing throws.
                if (receivers == null || receivers.Length == 0)
                {
                    server.Broadcast(mo);                    
                }
                else
                    retval = server.Issue(mo);
            }
            catch (Exception)
            {
                retval = false;
            }

            return retval;
        }

        /// <summary>
        /// to send out any data, for example dataset
        /// </summary>
        /// <param name="data">data could be object type, remember to set
        /// serializable for this object</param>
        /// <param name="receivers"></param>
        public void SendData(object data, string id, params string[] receivers)
        {
            // Without a try, an exception from Issue reaches the caller; the send result is
            // discarded.
            MessageObject mo = new MessageObject(receivers, "<server>", id, data);
            server.Issue(mo);
        }

        public bool StartTask(string receiver, TaskInfo task)
        {
            MessageObject mo = new MessageObject(receiver, "<server>", task);
            // The task goes to a single receiver; the result is true only if that send succeeded
            // or was queued offline.
            return server.Issue(mo, true);
        }

        public bool ReportResult(int result, TaskInfo task)
        {
            // Calls the terminator directly, with no message sent; a null wtt or a handler that
            // throws both end in the catch and give false.
            try
            { wtt(result, task); }
            catch
            {
                return false;
            }
            return true;
        }

        public bool SendCommand(TaskInfo task, WorkFlowCommandType cmd)
        {
            // Addressed to the server name, so Issue routes it back to this service's own Handler
            // and returns wcd's answer, or true when wcd is null.
            MessageObject mo = new MessageObject("<server>", "<server>", task, cmd);
            return server.Issue(mo, true);
        }
    }
}
