// Plays the library's caller: a server that sends back each message it gets, and a client that
// sends the texts given on the command line and waits for them to come back.
using System;
using System.Diagnostics;
using System.Threading;
using dorvaVik.Network;
using ProtoBuf;

namespace dorvaVik.Network.Example
{
    [ProtoContract]
    public class Chat
    {
        [ProtoMember(1)]
        public string Text { get; set; }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // With arguments "9200 a b" the port is 9200 and the texts are "a" and "b"; with none,
            // the port is 9100 and three default texts are used. A non-numeric first argument
            // makes int.Parse throw.
            int port = args.Length > 0 ? int.Parse(args[0]) : 9100;
            string[] texts = args.Length > 1 ? args[1..] : new[] { "hello", "world", "bye" };
            Manager manager = Manager.Instance;
            manager.GetPacketTypeName = type => type.Name;
            // Both ends turn a type into its Name and back again, so only "Chat" resolves and any
            // other name yields null.
            manager.GetPacketType = name => name == nameof(Chat) ? typeof(Chat) : null;
            manager.OnNetworkLog = (level, msg) =>
            {
                if (level <= LogLevel.LL_MESSAGE)
                {
                    Console.WriteLine("[" + level + "] " + msg);
                }
            };

            Server server = manager.OpenServer("127.0.0.1", port);
            if (server == null)
            {
                return 1;
            }
            // Declared before the handler so the lambda captures it, and set by the OpenConnection
            // call below. A message whose connection is not this one is taken as arriving at the
            // server side, which sends it back.
            Connection client = null;
            int echoes = 0;
            manager.RegisterHandler<Chat>((conn, msg) =>
            {
                if (conn == client)
                {
                    Console.WriteLine("client received: " + msg.Text);
                    echoes++;
                }
                else
                {
                    Console.WriteLine("server received: " + msg.Text);
                    conn.Send(msg);
                }
            });
            manager.OnConnected = conn =>
            {
                foreach (string text in texts)
                {
                    conn.Send(new Chat { Text = text });
                }
                return true;
            };
            // If this is null the loop below never runs, echoes stays 0 and Main returns 1.
            client = manager.OpenConnection("127.0.0.1", port);

            Stopwatch watch = Stopwatch.StartNew();
            // Update is what runs the handlers, so it is pumped until every text has come back or
            // five seconds pass.
            while (client != null && echoes < texts.Length && watch.ElapsedMilliseconds < 5000)
            {
                manager.Update();
                Thread.Sleep(10);
            }
            if (client != null)
            {
                manager.CloseConnection(client);
            }
            server.Close();
            Console.WriteLine(echoes + " of " + texts.Length + " echoes came back");
            return echoes == texts.Length ? 0 : 1;
        }
    }
}
