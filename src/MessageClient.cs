/*
 * Gives one user a private MSMQ queue on this machine and registers that queue's direct TCP path
 * with MessageServer under the user's name. It also sends outgoing messages through MessageServer.
 * The constructor sets up the queue, calls Register, then starts an asynchronous receive. Each
 * received MessageObject goes through the receive callback, which starts the next receive and then
 * dispatches by the message's Type. A raw listener sees every message first and may stop further
 * dispatch; other types go to the matching event delegate, and named events go to handlers kept
 * per name in eventListeners.
 */
using System;
using System.Collections.Generic;
using System.Messaging;
using System.Runtime.Serialization.Formatters;
using Ixvonix.Common;
using System.Net;
using System.Runtime.Remoting.Lifetime;
using System.Net.Sockets;

namespace Ixvonix.MessageService
{
    /// <summary>
    /// Derives from MarshalByRefObject so it can be used by reference across remoting boundaries,
    /// and implements ISponsor so Renewal can answer lease renewal requests.
    /// </summary>
    public class MessageClient : MarshalByRefObject, ISponsor
    {
        #region Field variables
        /// <summary>
        /// Name the queue is created under and the key this client is registered by in
        /// MessageServer; also the sender set by SendMessage, Brocast, SendData, SendResult and
        /// SendCommand.
        /// </summary>
        private string user;
        /// <summary>
        /// Direct TCP format name of this client's queue, built in the constructor and handed to
        /// MessageServer.AddUser so senders can reach the queue by name.
        /// </summary>
        private string path;

        // Event listener token
        private RawMessageListener rawHandler;
        // Unprocessed message token
        private MessageListener messageHandler;
        /// <summary>
        /// Called for MessageWithValue messages with the message text and the attached value.
        /// </summary>
        private DataListener dataHandler;
        // Task starter token, task starter method
        private WfTaskStarter taskStarterHandler;
        // Command 
        private WfCommand commandHandler;
        /// <summary>
        /// Created by Register and released by Unregister; it renews this object's remoting lease
        /// while registered.
        /// </summary>
        private ClientSponsor sponsor;

        // Event related 
        private Dictionary<string, AppEventHandler> eventListeners;
        #endregion

        #region Event Listener
        /// <summary>
        /// Raw listeners run before any other dispatch; if the out flag comes back true, the
        /// message counts as handled and nothing else is called. The add and remove accessors here
        /// and in the events below are Synchronized, which locks on this instance, so two
        /// concurrent subscribers can't both read the old delegate and lose one change.
        /// </summary>
        public event RawMessageListener rawListener
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                rawHandler = (RawMessageListener)System.Delegate.Combine(rawHandler, value);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                rawHandler = (RawMessageListener)System.Delegate.Remove(rawHandler, value);
            }
        }

        /// <summary>
        /// Receives plain Message messages as one string, the sender and the text joined by a
        /// caret.
        /// </summary>
        public event MessageListener messageListener
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                messageHandler = (MessageListener)System.Delegate.Combine(messageHandler, value);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                messageHandler = (MessageListener)System.Delegate.Remove(messageHandler, value);
            }
        }

        public event DataListener dataListener
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                dataHandler = (DataListener)System.Delegate.Combine(dataHandler, value);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                dataHandler = (DataListener)System.Delegate.Remove(dataHandler, value);
            }
        }

        /// <summary>
        /// Called for WorkFlowTaskStarter messages with the TaskInfo carried as the value; its bool
        /// becomes the dispatch result.
        /// </summary>
        public event WfTaskStarter wfTaskStarter
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                taskStarterHandler = (WfTaskStarter)System.Delegate.Combine(taskStarterHandler, value);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                taskStarterHandler = (WfTaskStarter)System.Delegate.Remove(taskStarterHandler, value);
            }
        }

        /// <summary>
        /// Called for WorkFlowCommand messages with the TaskInfo and the command carried in the
        /// message.
        /// </summary>
        public event WfCommand wfCommand
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                commandHandler = (WfCommand)System.Delegate.Combine(commandHandler, value);
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                commandHandler = (WfCommand)System.Delegate.Remove(commandHandler, value);
            }
        } 
        #endregion

        #region Contructors
        /// <summary>
        /// Same as passing false for suspended.
        /// </summary>
        public MessageClient(string user, string role)
            : this(user, role, false)
        {
        }

        /// <summary>
        /// Neither role nor suspended is read here. Any existing private queue with this user's
        /// name is deleted first, so messages left in it are discarded and the client starts from
        /// an empty queue.
        /// </summary>
        public MessageClient(string user, string role, bool suspended)
        {
            this.user = user;
            eventListeners = new Dictionary<string, AppEventHandler>();
            if (MessageQueue.Exists(@".\Private$\" + user))
            {
                MessageQueue.Delete(@".\Private$\" + user);
            }
            MessageQueue msgQueue = MessageQueue.Create(@".\Private$\" + user);
            // A DIRECT=TCP path takes an IPv4 address: the host's first one, wherever it stands in the list
            string ipAddress = Array.Find(Dns.GetHostEntry(Dns.GetHostName()).AddressList,
                address => address.AddressFamily == AddressFamily.InterNetwork).ToString();
            path = "FormatName:DIRECT=TCP:" + ipAddress + msgQueue.Path.Substring(1);

            // Register comes before BeginReceive: AddUser may flush queued offline messages to the
            // new path at once, and they wait in the already created queue until receiving starts.
            Register();
            // The receive callback replaces this with a BinaryMessageFormatter before each body is
            // read, which matches the formatter MessageServer sends with.
            msgQueue.Formatter = new XmlMessageFormatter(new Type[] {typeof(String)});
            msgQueue.ReceiveCompleted += new ReceiveCompletedEventHandler(receiver);
            // Starts the first asynchronous receive; each completion calls receiver(Object,
            // ReceiveCompletedEventArgs), which starts the next one.
            msgQueue.BeginReceive();
        }
        #endregion

        /// <summary>
        /// Runs the same dispatch as the queue callback for a MessageObject handed in directly, and
        /// reports a result. The result is false when a workflow starter or command arrives with no
        /// handler, and that handler's answer when one exists. It is true for every other type and
        /// when a raw listener claims the message.
        /// </summary>
        public bool receiver(MessageObject mo)
        {
            bool retval = true;

            bool retFlag = false;
            if (rawHandler != null)
            {
                // With several raw listeners sharing the one out variable, retFlag ends with the
                // value the last listener assigned.
                rawHandler(mo, out retFlag);
            }
            if (retFlag)
            { 
                return retval; 
            }

            //接受到发布的事件信息
            if (mo.Type == MessageType.Message)
            {
                // Example: sender bob with text hi reaches listeners as "bob^hi".
                if (messageHandler != null)
                    messageHandler(mo.Sender + "^" + mo.Text);
            }
            else if (mo.Type == MessageType.MessageWithValue)
            {
                if (dataHandler != null)
                    dataHandler(mo.Text, mo.ValueObject);
            }
            else if (mo.Type == MessageType.WorkFlowTaskStarter)
            {
                // ValueObject is cast to TaskInfo, so a message of this type carrying another kind
                // of value throws InvalidCastException.
                if (taskStarterHandler == null)
                    retval = false;
                else
                    retval = taskStarterHandler((TaskInfo)mo.ValueObject);
            }
            else if (mo.Type == MessageType.WorkFlowCommand)
            {
                if (commandHandler != null)
                    retval = commandHandler((TaskInfo)mo.ValueObject, mo.Cmd);
                else
                    retval = false;
            }
            else if (mo.Type == MessageType.Event)
            {
                // eventListeners is created in the constructor, so this check passes; fireEvent
                // uses the message's Text as the event name.
                if (eventListeners != null)
                    fireEvent(mo.Sender, mo.Text, mo.ValueObject);
            }


            return retval;
        }

        /// <summary>
        /// default formatter for message is binary
        /// </summary>
        /// <param name="source"></param>
        /// <param name="asyncResult"></param>
        public void receiver(Object source, ReceiveCompletedEventArgs asyncResult)
        {
            bool retval = true;
            bool retFlag = false;
            try
            {
                MessageQueue msgQueue = (MessageQueue)source;
                // The formatter has to be set before EndReceive, because EndReceive's message is
                // read with the queue's formatter when Body is accessed.
                msgQueue.Formatter = new BinaryMessageFormatter(FormatterAssemblyStyle.Simple, FormatterTypeStyle.TypesAlways);
                Message msg = msgQueue.EndReceive(asyncResult.AsyncResult);
                MessageObject mo = (MessageObject)msg.Body;
                // The next receive is started before the dispatch below, so the queue keeps being
                // read while listeners run.
                msgQueue.BeginReceive();
                
               

                if (rawHandler != null)
                {                    
                    rawHandler(mo,out retFlag);
                }
                // A raw listener that claims the message ends handling here; the next receive has
                // already been started.
                if (retFlag)
                { return; }

                //接受到发布的事件信息
                if (mo.Type == MessageType.Message)
                {
                    if (messageHandler != null)
                        messageHandler(mo.Sender + "^" + mo.Text);
                }
                else if (mo.Type == MessageType.MessageWithValue)
                {
                    if (dataHandler != null)
                        dataHandler(mo.Text, mo.ValueObject);
                }
                else if (mo.Type == MessageType.WorkFlowTaskStarter)
                {
                    if (taskStarterHandler == null)
                        retval = false;
                    else
                        retval = taskStarterHandler((TaskInfo)mo.ValueObject);
                }
                else if (mo.Type == MessageType.WorkFlowCommand)
                {
                    if (commandHandler != null)
                        retval = commandHandler((TaskInfo)mo.ValueObject, mo.Cmd);
                    else
                        retval = false;
                }
                else if (mo.Type == MessageType.Event)
                {
                    if (eventListeners != null)
                        fireEvent(mo.Sender, mo.Text, mo.ValueObject);
                }
            }
            catch (MessageQueueException e)
            {
                // Receive on, unless the queue is gone
                if (e.MessageQueueErrorCode != MessageQueueErrorCode.QueueDeleted)
                {
                    ((MessageQueue)source).BeginReceive();
                }
            }
        }

        // 根据事件名触发事件Handler
        private void fireEvent(string sender, string eventName, object eventArgs)
        {
            // Only names that have a subscription fire; an exception thrown by a handler is caught
            // and dropped here.
            if (eventListeners.ContainsKey(eventName))
            {
                try
                {
                    AppEventHandler listener = eventListeners[eventName];
                    listener(sender, eventName, eventArgs);
                }
                catch { }
            }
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
                // Each call builds its own MessageServer; its register and offline list live in
                // static fields, so all instances share them. Failures are swallowed and the
                // publisher gets no result.
                MessageServer server = new MessageServer();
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
                // A second subscription to the same name is combined into the existing delegate,
                // so both handlers run, in the order they subscribed.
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
                // Removing the last handler for a name leaves the key in the dictionary mapped to
                // null.
                if (eventListeners.ContainsKey(eventName))
                    eventListeners[eventName] = (AppEventHandler)System.Delegate.Remove(eventListeners[eventName], handler);
            }
            catch { }
        }

        /// <summary>
        /// Returns MessageServer.Issue's result, which is true only when every receiver's send
        /// succeeded or was queued for an offline receiver; any exception gives false.
        /// </summary>
        public bool SendMessage(string text, params string[] receivers)
        {
            try
            {
                MessageServer server = new MessageServer();
                MessageObject mo = new MessageObject(receivers, user, text);

                return server.Issue(mo);
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// MessageServer.Broadcast sends to every registered name, including this client's own, so
        /// the sender gets its own text back. The result is true unless an exception escapes.
        /// </summary>
        public bool Brocast(string text)
        {
            try
            {
                MessageServer server = new MessageServer();
                MessageObject mo = new MessageObject(new string[] { }, user, text);

                server.Broadcast(mo);
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Works like SendMessage but carries data as the message value, which reaches receivers'
        /// dataListener.
        /// </summary>
        public bool SendData(string text, object data, params string[] receivers)
        {
            try
            {
                MessageServer server = new MessageServer();
                MessageObject mo = new MessageObject(receivers, user, text, data);
                return server.Issue(mo);

            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Addressed to "&lt;server&gt;", the name MessageService registers under, so MessageServer
        /// passes it to MessageService.Handler instead of an MSMQ queue.
        /// </summary>
        public bool SendResult(bool result, TaskInfo task)
        {
            bool retval = true;

            try
            {
                MessageServer server = new MessageServer();

                MessageObject mo = new MessageObject("<server>", user, result, task);

                retval = server.Issue(mo);

            }
            catch (Exception)
            {
                retval = false;
            }

            return retval;
        }

        /// <summary>
        /// Also addressed to "&lt;server&gt;"; the result is the server-side handler's answer, or
        /// false on any exception.
        /// </summary>
        public bool SendCommand(TaskInfo task, WorkFlowCommandType cmd)
        {
            bool retval = true;

            try
            {
                MessageServer server = new MessageServer();

                MessageObject mo = new MessageObject("<server>", user, task, cmd);

                retval = server.Issue(mo);

            }
            catch (Exception)
            {
                retval = false;
            }

            return retval;
        }

        /// <summary>
        /// AddUser stores this client's path under its name, replacing any earlier path for the
        /// same name. A ClientSponsor is then registered for this object to keep its lease renewed.
        /// </summary>
        public void Register()
        {
            MessageServer server = new MessageServer();
            server.AddUser(user, path);

            sponsor = new ClientSponsor();
            sponsor.Register(this);
        }

        /// <summary>
        /// The sponsor is dropped before the user is removed, and any failure is swallowed. The
        /// private queue itself stays; it is deleted only when a client with the same name is next
        /// constructed.
        /// </summary>
        public void Unregister()
        {
            try
            {
                sponsor.Unregister(this);
                sponsor.Close();

                MessageServer server = new MessageServer();
                server.RemoveUser(user);
            }
            catch { }
        }

        /// <summary>
        /// Each time a lease asks this sponsor, the lease is extended by two minutes.
        /// </summary>
        public TimeSpan Renewal(ILease lease)
        {
            return TimeSpan.FromMinutes(2);
        }
    }
}
