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
            client.messageListener += text => { lock (texts) texts.Add(text); };
            return client;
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
            Assert.Equal(new[] { "sm-first^hello" }, second);
            Assert.Equal(new[] { "sm-first^end" }, third);
            Assert.Empty(first);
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
            Assert.True(Until(() => kept.Count == 1));
            subscriber.UnSubscribeEvent("ev-saved", drop);
            service.PublishEvent("<server>", "ev-saved", 2);

            Assert.True(Until(() => kept.Count == 2));
            Assert.Equal(new[] { "ev-publisher/1", "<server>/2" }, kept);
            Assert.Equal(new[] { "ev-publisher/1" }, dropped);
            Assert.Equal(new[] { "ev-publisher/ev-saved/1", "<server>/ev-saved/2" }, server);
        }
    }
}
