using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Database.Tests
{
    /// <remarks>The tests of one class run one after another: they share the fixed port 8080</remarks>
    public class ServerTests
    {
        /// <summary>
        /// Gives up after 5 seconds and returns false, so the asserts fail instead of hanging.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition) => SpinWait.SpinUntil(condition, 5000);

        /// <remarks>
        /// B subscribes right after its start; A's changes are lost until A has connected,
        /// so A counts at path until B has its last count
        /// </remarks>
        private static void Start(RemoteDatabase a, RemoteDatabase b, string path,
            Action<IEnumerable<string>, object> callback)
        {
            // The handle loops are not awaited; they run in the background until Close.
            a.HandleAsync();
            b.HandleAsync();
            b.On(path, callback);
            var count = 0;
            Assert.True(WaitUntil(() =>
            {
                // Keeps writing until B holds a value, because writes sent before A has connected
                // are lost.
                a.Set(path, ++count);
                Thread.Sleep(10);
                return b.Get(path) != null;
            }));
            // B may still hold an older count, so this waits for the last one.
            Assert.True(WaitUntil(() => (int)b.Get(path) == count));
        }

        /// <remarks>Runs body with a listening server and three clients, then closes them all</remarks>
        private static async Task WithServer(Action<RemoteDatabase, RemoteDatabase, RemoteDatabase> body)
        {
            var server = new DatabaseServer();
            var listening = server.Listen();
            var a = new RemoteDatabase();
            var b = new RemoteDatabase();
            var c = new RemoteDatabase();
            try
            {
                body(a, b, c);
            }
            finally
            {
                // Cleanup runs even when the body fails, so port 8080 is free for the next test.
                server.Stop();
                a.Close();
                b.Close();
                c.Close();
            }
            // Fails with a timeout if Listen has not finished within a second of Stop.
            await listening.WaitAsync(TimeSpan.FromSeconds(1));
        }

        [Fact]
        public Task SetsReachSubscribersUntilOff() => WithServer((a, b, c) =>
        {
            var senders = new ConcurrentQueue<object>();
            Action<IEnumerable<string>, object> onChat = (paths, sender) => senders.Enqueue(sender);
            Start(a, b, "chat", onChat);
            Assert.NotEmpty(senders);
            // Changes arriving from the server report the receiving client as sender.
            Assert.All(senders, sender => Assert.Same(b, sender));

            c.HandleAsync();
            c.On("chat", (paths, sender) => { });
            // A new subscriber is sent the current value, so C catches up with A.
            Assert.True(WaitUntil(() => JToken.DeepEquals(a.Get("chat"), c.Get("chat"))));

            /* B's "on" for "seen" is answered after its "off" is handled */
            a.Set("seen", 1);
            b.Off("chat", onChat);
            b.On("seen", (paths, sender) => { });
            Assert.True(WaitUntil(() => b.Get("seen") != null));
            // Callbacks counted from here on would have come after Off.
            var received = senders.Count;
            a.Set("chat", "bye");
            a.Set("seen", 2);
            Assert.True(WaitUntil(() => (int)b.Get("seen") == 2 && (string)c.Get("chat") == "bye"));
            // B is off "chat", so its copy keeps the value it had before "bye".
            Assert.NotEqual("bye", (string)b.Get("chat"));
            Assert.Equal(received, senders.Count);

            /* C's Off runs while C's receive loop is in a callback: the callbacks after it are still called */
            var inside = false;
            var offReturned = false;
            Action<IEnumerable<string>, object> first = (paths, sender) =>
            {
                inside = true;
                // Holds the receive loop for up to 200 ms, so Off is called while this callback
                // runs.
                SpinWait.SpinUntil(() => offReturned, 200);
            };
            var after = new ConcurrentQueue<object>();
            c.On("chat", first);
            c.On("chat", (paths, sender) => after.Enqueue(sender));
            a.Set("chat", "typing");
            Assert.True(WaitUntil(() => inside));
            c.Off("chat", first);
            offReturned = true;
            // The second callback must still run after the first has been removed mid-dispatch.
            Assert.True(WaitUntil(() => !after.IsEmpty));
        });

        [Fact]
        public Task RemovalsReachSubscribers() => WithServer((a, b, c) =>
        {
            var senders = new ConcurrentQueue<object>();
            Start(a, b, "chat", (paths, sender) => senders.Enqueue(sender));
            a.Set("chat", JObject.Parse("{'text':'hello','from':'ann','seen':[1,2]}"));
            Assert.True(WaitUntil(() => b.Get("chat") is JObject));

            var received = senders.Count;
            Assert.True(a.Remove("chat/from"));
            Assert.True(WaitUntil(() => b.Get("chat/from") == null && senders.Count > received));

            /* the items after a removed one move up */
            Assert.True(a.Remove("chat/seen/0"));
            // After removing index 0, [1,2] becomes [2], which is what new JArray(2) holds.
            Assert.True(WaitUntil(() => JToken.DeepEquals(new JArray(2), b.Get("chat/seen"))));

            /* C has no value when the server asks it "on" for B's "chat": it must not wipe the server's */
            c.HandleAsync();
            c.On("chat", (paths, sender) => { });
            Assert.True(WaitUntil(() => c.Get("chat") is JObject));
            c.Set("chat/text", "bye");
            // C's write reaches B, so C's subscription kept the server's object.
            Assert.True(WaitUntil(() => (string)b.Get("chat/text") == "bye"));

            Assert.True(a.Remove("chat"));
            Assert.True(WaitUntil(() => b.Get("chat") == null && c.Get("chat") == null));
            Assert.All(senders, sender => Assert.Same(b, sender));
        });

        [Fact]
        public async Task DroppedConnectionIsMadeAgainUntilClose()
        {
            // The test plays the server itself on the same port the client connects to.
            var listener = new TcpListener(IPAddress.Loopback, 8080);
            listener.Start();
            var client = new RemoteDatabase();
            var handling = client.HandleAsync();
            try
            {
                // Dropping the first connection must make the client connect again within 5
                // seconds.
                listener.AcceptTcpClient().Close();
                (await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(5))).Close();
            }
            finally
            {
                listener.Stop();
                client.Close();
            }
            // After Close the handle loop must end rather than keep reconnecting.
            await handling.WaitAsync(TimeSpan.FromSeconds(1));
        }
    }
}
