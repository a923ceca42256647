/*
 * Tests MessageClient against queues and a MessageServer in the same process. Each test registers
 * users, sends, and then polls with Until until the listeners have filled their lists, because
 * deliveries come in on other threads. Join creates a registered client whose texts land in a
 * list. Every test uses user names with a prefix of its own, so users left registered by other
 * tests never receive its messages. MessageServiceTests reuses Until and Join.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Ixvonix.Common;
using Xunit;

// MessageServer keeps one register and one MessageService for the whole process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixvonix.MessageService.Tests
{
    public class MessageClientTests
    {
        /// <summary>
        /// Waits at most five seconds for the condition
        /// </summary>
        internal static bool Until(Func<bool> condition)
        {
            // The condition is checked once more after the deadline, so a change at the last
            // moment still counts. The result is false only if the condition still fails after
            // about five seconds.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(20);
            }
            return condition();
        }

        /// <summary>
        /// A registered client whose messageListener writes into texts
        /// </summary>
        internal static MessageClient Join(string user, List<string> texts)
        {
            MessageClient client = new MessageClient(user, "user");
            // Deliveries may call the listener from a receiving thread, so every add takes the
            // list's lock.
            client.messageListener += text => { lock (texts) texts.Add(text); };
            return client;
        }

        [Fact]
        public void JoinMapsTheUserToItsQueueAndUnregisterRemovesIt()
        {
            MessageClient client = new MessageClient("jl-user", "user");
            MessageServer server = new MessageServer();

            // GetAll maps each registered user to a queue path ending in its own name.
            Assert.EndsWith(@"\Private$\jl-user", server.GetAll()["jl-user"]);
            client.Unregister();
            // An unregistered user gives the string ERROR rather than a path.
            Assert.Equal("ERROR", server.getUserPath("jl-user"));
        }

        [Fact]
        public void SendMessageReachesOnlyTheReceivers()
        {
            List<string> first = new List<string>(), second = new List<string>(), third = new List<string>();
            MessageClient sender = Join("sm-first", first);
            Join("sm-second", second);
            Join("sm-third", third);

            sender.SendMessage("hello", "sm-second");
            // A queue is first in first out: "end" comes after anything that reached the third
            sender.SendMessage("end", "sm-third");

            Assert.True(Until(() => second.Count > 0 && third.Count > 0));
            // Client texts arrive as sender^text, so the second user sees sm-first^hello and
            // nothing sent to the third.
            Assert.Equal(new[] { "sm-first^hello" }, second);
            Assert.Equal(new[] { "sm-first^end" }, third);
            Assert.Empty(first);
        }

        [Fact]
        public void BrocastReachesEveryClientAndTheServer()
        {
            List<string> first = new List<string>(), second = new List<string>(), server = new List<string>();
            MessageService service = new MessageService(new MessageServer());
            // A user who joins while the broadcast runs doesn't stop it
            service.messageListener = text => { server.Add(text); new MessageClient("bc-joined", "user"); };
            MessageClient sender = Join("bc-first", first);
            Join("bc-second", second);

            // Brocast returns true even though a new user registers while the broadcast is going
            // out.
            Assert.True(sender.Brocast("all"));

            Assert.True(Until(() => first.Count > 0 && second.Count > 0));
            Assert.Equal(new[] { "bc-first^all" }, first);
            Assert.Equal(new[] { "bc-first^all" }, second);
            // The server's listener gets the bare text, while each client, the sender included,
            // gets sender^text.
            Assert.Equal(new[] { "all" }, server);
        }

        [Fact]
        public void SendDataReachesTheDataListener()
        {
            List<string> data = new List<string>();
            MessageService service = new MessageService(new MessageServer());
            MessageClient sender = new MessageClient("sd-sender", "user");
            MessageClient receiver = new MessageClient("sd-receiver", "user");
            receiver.dataListener += (text, value) => { lock (data) data.Add(text + "=" + value); };

            // The client takes the text first and then the value, while the service call below
            // takes the value first and then the text. Both reach dataListener as (text, value).
            sender.SendData("count", 3, "sd-receiver");
            service.SendData(5, "rate", "sd-receiver");

            Assert.True(Until(() => data.Count == 2));
            // Count 3 arrives before rate 5 because it was sent first.
            Assert.Equal(new[] { "count=3", "rate=5" }, data);
        }

        [Fact]
        public void EventsReachEverySubscriberUntilUnsubscribed()
        {
            List<string> kept = new List<string>(), dropped = new List<string>(), server = new List<string>();
            MessageService service = new MessageService(new MessageServer());
            service.SubscribeEvent("ev-saved", (sender, name, args) => server.Add(sender + "/" + name + "/" + args));
            MessageClient publisher = new MessageClient("ev-publisher", "user");
            MessageClient subscriber = new MessageClient("ev-subscriber", "user");
            AppEventHandler drop = (sender, name, args) => { lock (dropped) dropped.Add(sender + "/" + args); };
            subscriber.SubscribeEvent("ev-saved", drop);
            subscriber.SubscribeEvent("ev-saved", (sender, name, args) => { lock (kept) kept.Add(sender + "/" + args); });

            publisher.PublishEvent("ev-publisher", "ev-saved", 1);
            // This waits for the first event before unsubscribing, so that event reaches both
            // handlers.
            Assert.True(Until(() => kept.Count == 1));
            // This removes only drop, so the second event reaches the other handler alone.
            subscriber.UnSubscribeEvent("ev-saved", drop);
            service.PublishEvent("<server>", "ev-saved", 2);

            Assert.True(Until(() => kept.Count == 2));
            Assert.Equal(new[] { "ev-publisher/1", "<server>/2" }, kept);
            Assert.Equal(new[] { "ev-publisher/1" }, dropped);
            // The server's subscriber gets the sender, the event name and the arguments for events
            // published both by a client and by the service.
            Assert.Equal(new[] { "ev-publisher/ev-saved/1", "<server>/ev-saved/2" }, server);
        }

        [Fact]
        public void RawListenerSeesEachMessageFirstAndItsFlagStopsTheDispatch()
        {
            List<string> raw = new List<string>(), texts = new List<string>();
            MessageClient client = Join("raw-client", texts);
            client.rawListener += (MessageObject mo, out bool retFlag) =>
            {
                lock (raw) raw.Add(mo.Text + (texts.Count == 0 ? " first" : ""));
                // Setting retFlag for stop keeps messageListener from ever seeing that message.
                retFlag = mo.Text == "stop";
            };

            client.SendMessage("stop", "raw-client");
            client.SendMessage("go", "raw-client");

            Assert.True(Until(() => texts.Count > 0));
            // Both entries end in first because texts was still empty each time the raw listener
            // ran. It saw stop, which was then stopped, and it saw go before messageListener did.
            Assert.Equal(new[] { "stop first", "go first" }, raw);
            Assert.Equal(new[] { "raw-client^go" }, texts);
        }

        [Fact]
        public void ReceiverAnswersForTheWorkflowHandlers()
        {
            List<string> texts = new List<string>();
            MessageClient client = Join("rcv-client", texts);
            TaskInfo task = new TaskInfo();

            // Calling receiver directly delivers the message synchronously, so texts can be
            // checked without waiting.
            Assert.True(client.receiver(new MessageObject(new[] { "rcv-client" }, "x", "direct")));
            Assert.Equal(new[] { "x^direct" }, texts);
            // With no wfTaskStarter or wfCommand attached, a task start or a command makes
            // receiver return false.
            Assert.False(client.receiver(new MessageObject("rcv-client", "x", task)));
            Assert.False(client.receiver(new MessageObject("rcv-client", "x", task, WorkFlowCommandType.Stop)));
            client.wfTaskStarter += t => true;
            client.wfCommand += (t, cmd) => cmd == WorkFlowCommandType.Stop;
            // Once the handlers are attached, receiver returns their answer, and the Stop command
            // gets true from the second one.
            Assert.True(client.receiver(new MessageObject("rcv-client", "x", task)));
            Assert.True(client.receiver(new MessageObject("rcv-client", "x", task, WorkFlowCommandType.Stop)));
        }
    }
}
