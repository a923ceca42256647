/*
 * Tests the server side. Results and commands from clients reach wtt and wcd, and task starts and
 * issued commands from the server reach client handlers. Server texts and data go to named users
 * or to everyone, and ReportResult fails when no wtt is set. Messages for absent users are kept,
 * including across a restart through the saved MessageQueueImage.xml. The first two tests assert
 * right after sending, without Until, so they expect the handler to have run before the send
 * returns.
 */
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

            // Each entry is result/task.Result, so true arrives as 1 in both places and false as
            // 0.
            Assert.Equal(new[] { "1/1", "0/0" }, results);
        }

        [Fact]
        public void SendCommandReachesWcd()
        {
            List<string> commands = new List<string>();
            TaskInfo sent = new TaskInfo();
            MessageService service = new MessageService(new MessageServer());
            // Assert.Same expects the handler to get the very TaskInfo that was sent, whether the
            // client or the service sends it.
            service.wcd = (task, cmd) => { Assert.Same(sent, task); commands.Add(cmd.ToString()); return true; };
            MessageClient client = new MessageClient("cmd-client", "user");

            client.SendCommand(sent, WorkFlowCommandType.Suspend);
            service.SendCommand(sent, WorkFlowCommandType.Resume);

            Assert.Equal(new[] { "Suspend", "Resume" }, commands);
        }

        [Fact]
        public void StartTaskAndIssuedCommandReachTheClient()
        {
            List<string> calls = new List<string>();
            MessageService service = new MessageService(new MessageServer());
            MessageClient client = new MessageClient("task-client", "user");
            client.wfTaskStarter += task => { lock (calls) calls.Add("start " + task.Result); return true; };
            client.wfCommand += (task, cmd) => { lock (calls) calls.Add(cmd + " " + task.Result); return true; };

            service.StartTask("task-client", new TaskInfo { Result = 7 });
            // A second MessageServer object still reaches the client registered through the first
            // one. The Result values 7 and 8 only mark which task arrived where.
            new MessageServer().Issue(new MessageObject("task-client", "<server>", new TaskInfo { Result = 8 }, WorkFlowCommandType.Stop));

            Assert.True(Until(() => calls.Count == 2));
            Assert.Equal(new[] { "start 7", "Stop 8" }, calls);
        }

        [Fact]
        public void ServerSendsTextToReceiversOrEveryone()
        {
            List<string> named = new List<string>(), other = new List<string>(), server = new List<string>();
            MessageService service = new MessageService(new MessageServer());
            service.messageListener = text => server.Add(text);
            Join("st-named", named);
            Join("st-other", other);

            service.SendMessage("one", "st-named");
            service.SendMessage("all");
            // Data sent to <server> reaches the service's messageListener as text[value], here
            // value[5].
            new MessageClient("st-sender", "user").SendData("value", 5, "<server>");

            Assert.True(Until(() => named.Count == 2 && other.Count == 1));
            // The named user gets both the message addressed to it and the broadcast, while the
            // other user gets only the broadcast.
            Assert.Equal(new[] { "<server>^one", "<server>^all" }, named);
            Assert.Equal(new[] { "<server>^all" }, other);
            // The service's own messageListener receives its broadcast as the bare text.
            Assert.Equal(new[] { "all", "value[5]" }, server);
        }

        [Fact]
        public void ReportResultCallsWttAndFailsWithoutIt()
        {
            List<int> results = new List<int>();
            MessageService service = new MessageService(new MessageServer());

            // With no wtt set, ReportResult returns false.
            Assert.False(service.ReportResult(1, new TaskInfo()));
            service.wtt = (result, task) => { results.Add(result); return true; };
            Assert.True(service.ReportResult(1, new TaskInfo()));
            Assert.Equal(new[] { 1 }, results);
        }

        [Fact]
        public void MessageForAnAbsentUserArrivesWhenItJoins()
        {
            List<string> late = new List<string>(), back = new List<string>();
            MessageClient sender = new MessageClient("off-sender", "user");
            // off-back has joined once and left, while off-late has never joined. Messages to
            // either must be kept until they register.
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
            // KeepAndSave sends to rs-user, who never joins in that run, and then saves what the
            // server holds to MessageQueueImage.xml.
            first.DoCallBack(KeepAndSave);
            AppDomain.Unload(first);
            // Add an entry of three days ago for another user to what the first run saved
            XmlSerializer xml = new XmlSerializer(typeof(List<MessageEntry>));
            List<MessageEntry> saved;
            using (StreamReader reader = new StreamReader("MessageQueueImage.xml"))
            {
                saved = (List<MessageEntry>)xml.Deserialize(reader);
            }
            // The entry for rs-other is dated three days back, and rs-other never joins.
            saved.Add(new MessageEntry("rs-other", new MessageObject(new[] { "rs-other" }, "rs-sender", "old")) { CreatedTime = DateTime.Now.AddDays(-3) });
            using (StreamWriter writer = new StreamWriter("MessageQueueImage.xml"))
            {
                xml.Serialize(writer, saved);
            }

            AppDomain second = AppDomain.CreateDomain("second run", null, AppDomain.CurrentDomain.SetupInformation);
            second.DoCallBack(JoinAndSave);
            // SetData and GetData carry the results out of the second domain before it is
            // unloaded.
            string[] texts = (string[])second.GetData("texts");
            bool kept = (bool)second.GetData("kept");
            AppDomain.Unload(second);
            // Deleting the image means a later run starts with no kept messages.
            File.Delete("MessageQueueImage.xml");

            Assert.Equal(new[] { "rs-sender^saved" }, texts);
            // kept is false because, after rs-user has taken its message, the second run's Save
            // leaves no image file, even with the three-day-old rs-other entry still undelivered.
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
            // The result of Until is ignored here, and an empty texts instead fails the assertion
            // in the calling test.
            Until(() => texts.Count > 0);
            new MessageServer().Save();
            AppDomain.CurrentDomain.SetData("texts", texts.ToArray());
            AppDomain.CurrentDomain.SetData("kept", File.Exists("MessageQueueImage.xml"));
        }
    }
}
