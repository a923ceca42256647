/*
 * Keeps a process-wide map from user names to delivery paths, plus a list of messages for users
 * not yet registered, and routes each MessageObject by them. _send looks up the receiver: the
 * server name goes to MessageService.Handler in process, a known path gets an MSMQ send with a
 * binary formatter, and an unknown name gets a MessageEntry in the offline list. AddUser of a new
 * name flushes that user's entries and drops other entries older than two days. Both stores are
 * static and shared by every instance; the offline list is read from an XML file by the first
 * instance and written back by Save.
 */
using System;
using System.Collections.Generic;
using System.Messaging;
using System.Runtime.Serialization.Formatters;
using System.Xml.Serialization;
using System.IO;
using Ixvonix.Common;

namespace Ixvonix.MessageService
{
    public class MessageServer : MarshalByRefObject
    {
        /// <summary>
        /// Each instance takes the shared RegisterList; Load reads the file only while the static
        /// list is still null.
        /// </summary>
        public MessageServer()
        {
           _configLock = new object();
           register = RegisterList.GetInstance();
           Load();
        }
         
        /// <summary>
        /// Messages waiting for a receiver with no registered path; this list is also what the XML
        /// image file holds.
        /// </summary>
        static List<MessageEntry> messageQueue = null;

        // register user name and its message path
        public static RegisterList register = null;

        // the MessageService that registered as MessageService.serverName, whose Handler gets its messages
        public static MessageService service = null;

        public void AddUser(string user, string path)
        {
            lock (register)
            {
                // A known name only gets its path replaced and returns early, so its waiting
                // offline messages are not flushed here.
                if (register.DicR.ContainsKey(user))
                {
                    register.DicR[user] = path;
                    return;
                }
                register.DicR.Add(user, path);
            }
            // Flushing runs after the new path is stored and outside the lock, so _send's lookup
            // can take the lock and find the path.
            FlushQueue(user);
        }

        public string getUserPath(string user)
        {
            lock (register)
            {
                if (register.DicR.ContainsKey(user))
                {
                    return register.DicR[user];
                }
                else
                {
                    // "ERROR" marks an unknown user; _send treats it as offline and queues the
                    // message.
                    return "ERROR";
                }
            }
        }

        public void RemoveUser(string user)
        {
            lock (register)
            {
                if (register.DicR.ContainsKey(user))
                {
                    register.DicR.Remove(user);
                }
            }
        }

        public Dictionary<string, string> GetAll()
        {
            lock (register)
            {
                // A copy, that a register or unregister can't change while the caller reads it
                return new Dictionary<string, string>(register.DicR);
            }
        }

        // Issue the message, need to ensure processed: false when any receiver's send fails
        public bool Issue(MessageObject mo, bool waiting)
        {
            // &= doesn't short-circuit, so every receiver is still tried after a failure: with
            // receivers a, b and c where b fails, all three are sent and the result is false.
            bool retval = true;
            foreach (string role in mo.ReceiverList)
                retval &= _send(role, mo, false);

            return retval;
        }

        public bool Issue(MessageObject mo)
        {
            return Issue(mo, false);
        }

        public void Broadcast(MessageObject mo)
        {
            // Walks a locked copy from GetAll and ignores each send's result; a name whose path
            // has gone by send time is queued offline.
            if (register.DicR.Count > 0)
            {
                foreach (string role in GetAll().Keys)
                    _send(role, mo, false);
            }
        }

        #region MessageService methods
        // Server is starting
        private void Load()
        {
            try
            {
                // Only the first load in the process proceeds; later instances find the static
                // list set and return.
                if (messageQueue != null) return;
                messageQueue = new List<MessageEntry>();
                if (File.Exists(fileName))
                {
                    XmlSerializer xml = new XmlSerializer(messageQueue.GetType());
                    StreamReader sr = new StreamReader(fileName);
                    messageQueue = (List<MessageEntry>)xml.Deserialize(sr);
                    sr.Close();
                    // The image is deleted once read, so its messages are loaded only once; on any
                    // failure the list starts empty.
                    File.Delete(fileName);
                }
            }
            catch
            {
                messageQueue = new List<MessageEntry>();
            }
        }

        // Save the off-line message when server is stopping
        public void Save()
        {
            try
            {
                // An empty list writes nothing, and because Load deleted the file, the next Load
                // then starts empty.
                if (messageQueue == null || messageQueue.Count < 1) return;

                XmlSerializer xml = new XmlSerializer(messageQueue.GetType());
                // fileName is relative, so the image lands in the process's current directory and
                // overwrites any file there.
                StreamWriter sw = new StreamWriter(fileName);
                xml.Serialize(sw, messageQueue);
                sw.Close();
            }
            catch { }

        }

        // Try to send message
        private bool _send(string role, MessageObject mo, bool waiting)
        {
            string path = getUserPath(role);

            // The server name is registered with itself as path, so this match finds
            // MessageService; the static service field must already be set.
            if (path == MessageService.serverName)
            {
                return service.Handler(mo);
            }
            if (path != "ERROR")
            {
                try
                {
                    // Uses a new queue object for each send and disposes it afterwards. The binary
                    // formatter matches the one MessageClient's callback sets before reading.
                    using (MessageQueue msgQueue = new MessageQueue(path))
                    {
                        msgQueue.Formatter = new BinaryMessageFormatter(FormatterAssemblyStyle.Simple, FormatterTypeStyle.TypesAlways);
                        msgQueue.Send(mo);
                    }
                }
                catch
                {
                    return false;
                }
            }
            else
            {
                // Queueing counts as success, so Issue returns true for an offline receiver.
                messageQueue.Add(new MessageEntry(role, mo));
            }
            return true;
        }

        // Flush the message. Send the off-line message when some user login.
        private void FlushQueue(string user)
        {
            try
            {
                List<MessageEntry> flushed = new List<MessageEntry>();
                // maxDays is negative, so the cutoff lies two days in the past: another user's
                // entry from three days ago is dropped, while one from yesterday is kept.
                DateTime expired = DateTime.Now.AddDays(maxDays);

                // Send out message according to the receiver (user name)
                foreach (MessageEntry entry in messageQueue)
                {
                    // Entries for the user who just registered are sent whatever their age.
                    if (entry.User == user)
                    {
                        _send(entry.User, entry.Data, false);
                        flushed.Add(entry);
                    }
                    else if (entry.CreatedTime <= expired)
                    {
                        // Clean up messages older than max days
                        flushed.Add(entry);
                    }
                }
                // Remove those message send and expired
                foreach (MessageEntry entry in flushed)
                {
                    // Removal waits for a second pass because a List can't be changed while
                    // foreach walks it.
                    messageQueue.Remove(entry);
                }
            }
            catch { }
        }
        #endregion
       

        #region ExtraConponents
        /// <summary>
        /// Days added to now in FlushQueue; negative so the cutoff looks back.
        /// </summary>
        double maxDays = -2;
        string fileName = "MessageQueueImage.xml";
        private object _configLock;
        
        public string Hint
        {
            get
            {
                return hint;
            }
        }
        private string hint;        

        #endregion
    }

    [Serializable]
    public class MessageEntry
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor to rebuild entries in Load.
        /// </summary>
        public MessageEntry()
        {
            Data = null;
        }
        public MessageEntry(string user, MessageObject data)
        {
            User = user;
            Data = data;
            // Stamped when the message is queued; FlushQueue compares it against the two-day
            // cutoff.
            CreatedTime = DateTime.Now;
        }

        public string User;
        public DateTime CreatedTime;
        public MessageObject Data;
    }
}
