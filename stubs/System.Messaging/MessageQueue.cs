// Stand-in for Windows Message Queuing (System.Messaging), which is a Windows service
// and can't be had here. A queue is a folder under the temp folder of this machine,
// so that it outlives the process as an MSMQ queue does; each message is a file in it.
// Whatever the host in a path, every queue is on this machine: no network is used.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace System.Messaging
{
    public delegate void ReceiveCompletedEventHandler(object sender, ReceiveCompletedEventArgs e);

    public class ReceiveCompletedEventArgs : EventArgs
    {
        public ReceiveCompletedEventArgs(IAsyncResult asyncResult)
        {
            AsyncResult = asyncResult;
        }

        public IAsyncResult AsyncResult { get; set; }
    }

    public enum MessageQueueErrorCode
    {
        QueueNotFound,
        QueueDeleted
    }

    public class MessageQueueException : Exception
    {
        public MessageQueueException(MessageQueueErrorCode errorCode, string message)
            : base(message)
        {
            MessageQueueErrorCode = errorCode;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; private set; }
    }

    public class Message
    {
        public object Body { get; set; }
    }

    public class MessageQueue : IDisposable
    {
        private static readonly string root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MessageQueues");
        private static readonly object sendLock = new object();
        private static long lastTicks;

        private readonly string folder;
        // Marker file of the queue this object opened: a queue deleted and created again is another queue
        private readonly string marker;

        public MessageQueue(string path)
        {
            Path = path;
            // ".\Private$\alice" and "FormatName:DIRECT=TCP:<host>\Private$\alice" name the same queue
            folder = System.IO.Path.Combine(root, path.Substring(path.LastIndexOf('\\') + 1).ToLowerInvariant());
            marker = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.queue").FirstOrDefault() : null;
        }

        public string Path { get; private set; }

        public IMessageFormatter Formatter { get; set; }

        public event ReceiveCompletedEventHandler ReceiveCompleted;

        public static bool Exists(string path)
        {
            return new MessageQueue(path).marker != null;
        }

        public static MessageQueue Create(string path)
        {
            string folder = new MessageQueue(path).folder;
            Directory.CreateDirectory(folder);
            File.Create(System.IO.Path.Combine(folder, Guid.NewGuid() + ".queue")).Close();
            return new MessageQueue(path);
        }

        public static void Delete(string path)
        {
            Directory.Delete(new MessageQueue(path).folder, true);
        }

        /// <summary>
        /// Writes the object with this queue's Formatter, after every message already in the queue
        /// </summary>
        public void Send(object obj)
        {
            if (!Directory.Exists(folder))
            {
                throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "Queue " + Path + " does not exist");
            }
            string name;
            lock (sendLock)
            {
                lastTicks = Math.Max(DateTime.UtcNow.Ticks, lastTicks + 1);
                name = System.IO.Path.Combine(folder, lastTicks.ToString("D19") + "-" + Guid.NewGuid());
            }
            using (FileStream stream = File.Create(name + ".tmp"))
            {
                Formatter.Write(stream, obj);
            }
            File.Move(name + ".tmp", name + ".msg");
        }

        /// <summary>
        /// Waits on a thread of its own for the next message, then raises ReceiveCompleted
        /// </summary>
        public IAsyncResult BeginReceive()
        {
            TaskCompletionSource<string> next = new TaskCompletionSource<string>();
            Thread waiter = new Thread(() =>
            {
                string[] files = new string[0];
                while (files.Length == 0 && File.Exists(marker))
                {
                    Thread.Sleep(20);
                    try
                    {
                        files = Directory.GetFiles(folder, "*.msg");
                    }
                    catch (DirectoryNotFoundException)
                    {
                    }
                }
                Array.Sort(files, StringComparer.Ordinal);
                // No file: the queue was deleted, and EndReceive throws
                next.SetResult(files.Length > 0 ? files[0] : null);
                ReceiveCompleted?.Invoke(this, new ReceiveCompletedEventArgs(next.Task));
            });
            waiter.IsBackground = true;
            waiter.Start();
            return next.Task;
        }

        /// <summary>
        /// Takes the message off the queue, its Body read with this queue's Formatter
        /// </summary>
        public Message EndReceive(IAsyncResult asyncResult)
        {
            string file = ((Task<string>)asyncResult).Result;
            if (file == null || !File.Exists(marker))
            {
                throw new MessageQueueException(MessageQueueErrorCode.QueueDeleted, "Queue " + Path + " was deleted");
            }
            Message message = new Message();
            using (FileStream stream = File.OpenRead(file))
            {
                message.Body = Formatter.Read(stream);
            }
            File.Delete(file);
            return message;
        }

        /// <summary>
        /// A folder queue holds no handle: nothing to free
        /// </summary>
        public void Dispose()
        {
        }
    }
}
