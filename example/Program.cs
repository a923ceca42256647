/*
 * Runs one process as both the server and two clients. It builds a MessageService over a
 * MessageServer with handlers that print incoming texts, task results and commands, then registers
 * two users as MessageClients with their own listeners. The first user sends the second a direct
 * message, data and an event and broadcasts to everyone, the service starts a task on the second
 * client, and the second client sends back a result and a command. A CountdownEvent of two then
 * waits for the signalled deliveries. Finally the second user leaves, gets one more message, and
 * the server saves what it holds.
 */
using System;
using System.Threading;
using Ixvonix.Common;

namespace Ixvonix.MessageService.Example
{
    /// <summary>
    /// Does the host's part: a MessageService over a MessageServer on the server side,
    /// two MessageClients on the client side, and each job driven once.
    /// Usage: Example.exe [first user] [second user] [text]
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Each argument is optional: with none, the users are alice and bob and the text is
            // hello.
            string first = args.Length > 0 ? args[0] : "alice";
            string second = args.Length > 1 ? args[1] : "bob";
            string text = args.Length > 2 ? args[2] : "hello";
            // The first user's broadcast and the second user's task start are the last to arrive
            CountdownEvent deliveries = new CountdownEvent(2);

            #region Server side
            MessageService service = new MessageService(new MessageServer());
            service.messageListener = t => Console.WriteLine("server got text: " + t);
            service.wtt = (result, task) =>
            {
                Console.WriteLine("server got result: " + result);
                return true;
            };
            service.wcd = (task, cmd) =>
            {
                Console.WriteLine("server got command: " + cmd);
                return true;
            };
            #endregion

            #region Client side
            MessageClient one = new MessageClient(first, "user");
            // The only text addressed to the first user here is its own broadcast, so this
            // listener signals once.
            one.messageListener += t =>
            {
                Console.WriteLine(first + " got text: " + t);
                deliveries.Signal();
            };
            MessageClient two = new MessageClient(second, "user");
            two.messageListener += t => Console.WriteLine(second + " got text: " + t);
            two.dataListener += (t, data) => Console.WriteLine(second + " got data: " + t + " = " + data);
            // Called when the service's StartTask reaches the second client, which is the second
            // signal the countdown waits for.
            two.wfTaskStarter += task =>
            {
                Console.WriteLine(second + " starts a task");
                deliveries.Signal();
                return true;
            };
            two.SubscribeEvent("saved", (sender, eventName, eventArgs) =>
                Console.WriteLine(second + " got event: " + eventName + " from " + sender + " (" + eventArgs + ")"));
            #endregion

            one.SendMessage(text, second);
            one.Brocast(text);
            one.SendData(text, 42, second);
            one.PublishEvent(first, "saved", text);
            service.StartTask(second, new TaskInfo());
            // The MessageObject constructor sets this TaskInfo's Result to 1 before it travels, so
            // wtt prints a result of 1.
            two.SendResult(true, new TaskInfo());
            two.SendCommand(new TaskInfo(), WorkFlowCommandType.Stop);

            // After ten seconds the run goes on without the missing deliveries, so the rest of the
            // steps still happen.
            if (!deliveries.Wait(TimeSpan.FromSeconds(10)))
            {
                Console.WriteLine("timed out waiting for the deliveries");
            }
            two.Unregister();
            // The second user is no longer registered, so this message has no live receiver and
            // stays with the server as an off-line message.
            one.SendMessage(text + " (kept while " + second + " is away)", second);
            one.Unregister();
            // Save writes those off-line messages to MessageQueueImage.xml in the working folder,
            // which is the file the restart test reads back.
            service.server.Save();
            Console.WriteLine("saved the off-line messages; the next run delivers them to " + second);
        }
    }
}
