using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Ixvonix.Common;
using Xunit;
using static Ixvonix.MessageService.Tests.MessageClientTests;

namespace Ixvonix.MessageService.Tests
{
    public class MessageServiceTests
    {
        [Fact]
        public void SendResultReachesWttAsOneOrZero()
        {
            List<string> results = new List<string>();
            MessageService service = new MessageService(new MessageServer());
            service.wtt = (result, task) => { results.Add(result + "/" + task.Result); return true; };
            MessageClient client = new MessageClient("res-client", "user");

            client.SendResult(true, new TaskInfo());
            client.SendResult(false, new TaskInfo());

            Assert.Equal(new[] { "1/1", "0/0" }, results);
        }

        [Fact]
        public void SendCommandReachesWcd()
        {
            List<string> commands = new List<string>();
            TaskInfo sent = new TaskInfo();
            MessageService service = new MessageService(new MessageServer());
            service.wcd = (task, cmd) => { Assert.Same(sent, task); commands.Add(cmd.ToString()); return true; };
            MessageClient client = new MessageClient("cmd-client", "user");

            client.SendCommand(sent, WorkFlowCommandType.Suspend);
            service.SendCommand(sent, WorkFlowCommandType.Resume);

            Assert.Equal(new[] { "Suspend", "Resume" }, commands);
        }

        [Fact]
        public void MessageForAnAbsentUserArrivesWhenItJoins()
        {
            List<string> late = new List<string>(), back = new List<string>();
            MessageClient sender = new MessageClient("off-sender", "user");
            Join("off-back", new List<string>()).Unregister();

            sender.SendMessage("early", "off-late");
            sender.SendMessage("kept", "off-back");
            Join("off-late", late);
            Join("off-back", back);

            Assert.True(Until(() => late.Count > 0 && back.Count > 0));
            Assert.Equal(new[] { "off-sender^early" }, late);
            Assert.Equal(new[] { "off-sender^kept" }, back);
        }

        [Fact]
        public void KeptMessagesOutliveARestartAndOldOnesAreDropped()
        {
            // Each server run has an application domain of its own, so that MessageServer loads anew
            AppDomain first = AppDomain.CreateDomain("first run", null, AppDomain.CurrentDomain.SetupInformation);
            first.DoCallBack(KeepAndSave);
            AppDomain.Unload(first);
            // Add an entry of three days ago for another user to what the first run saved
            XmlSerializer xml = new XmlSerializer(typeof(List<MessageEntry>));
            List<MessageEntry> saved;
            using (StreamReader reader = new StreamReader("MessageQueueImage.xml"))
            {
                saved = (List<MessageEntry>)xml.Deserialize(reader);
            }
            saved.Add(new MessageEntry("rs-other", new MessageObject(new[] { "rs-other" }, "rs-sender", "old")) { CreatedTime = DateTime.Now.AddDays(-3) });
            using (StreamWriter writer = new StreamWriter("MessageQueueImage.xml"))
            {
                xml.Serialize(writer, saved);
            }

            AppDomain second = AppDomain.CreateDomain("second run", null, AppDomain.CurrentDomain.SetupInformation);
            second.DoCallBack(JoinAndSave);
            string[] texts = (string[])second.GetData("texts");
            bool kept = (bool)second.GetData("kept");
            AppDomain.Unload(second);
            File.Delete("MessageQueueImage.xml");

            Assert.Equal(new[] { "rs-sender^saved" }, texts);
            Assert.False(kept);
        }

        private static void KeepAndSave()
        {
            new MessageClient("rs-sender", "user").SendMessage("saved", "rs-user");
            new MessageServer().Save();
        }

        private static void JoinAndSave()
        {
            List<string> texts = new List<string>();
            Join("rs-user", texts);
            Until(() => texts.Count > 0);
            new MessageServer().Save();
            AppDomain.CurrentDomain.SetData("texts", texts.ToArray());
            AppDomain.CurrentDomain.SetData("kept", File.Exists("MessageQueueImage.xml"));
        }
    }
}
