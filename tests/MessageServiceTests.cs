using System.Collections.Generic;
using Ixvonix.Common;
using Xunit;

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
    }
}
