/*
 * Mirrors a LocalDatabase over TCP using newline-delimited JSON packets whose action is on, off,
 * set or remove. The public constructors make a client that keeps its own copy, subscribes to its
 * root and forwards locally caused changes to the peer. The internal constructor serves one
 * accepted connection over the server's shared database, pushing only paths the peer asked for
 * with "on". Changes applied from the peer carry this instance as sender, so they are not echoed
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Database
{
    public class RemoteDatabase
    {
        private StreamReader Reader;
        private StreamWriter Writer;
        private TcpClient Client;
        private LocalDatabase Database;
        private IPEndPoint EndPoint;
        public bool TryReconnect;
        /// <summary>
        /// This is the tail of the chain of pending writes, and Close waits on it before closing
        /// the socket.
        /// </summary>
        private Task Sending = Task.CompletedTask;

        private static readonly JsonSerializer Serializer = new JsonSerializer()
        {
            Formatting = Formatting.None,
        };

        public RemoteDatabase() : this(new IPEndPoint(IPAddress.Loopback, 8080)) { }
        public RemoteDatabase(IPEndPoint endPoint)
        {
            EndPoint = endPoint;
            TryReconnect = true;
            Database = new LocalDatabase();
            // Subscribing at the root makes every local change reach OnDatabaseChanged, which
            // sends it to the peer.
            Database.On("", OnDatabaseChanged);
        }

        internal RemoteDatabase(TcpClient client, LocalDatabase database)
        {
            Database = database;
            Client = client;
            Reader = new StreamReader(Client.GetStream());
            // TryReconnect stays false here, so HandleAsync runs the read loop once and never
            // dials out.
            Writer = new StreamWriter(Client.GetStream());
        }

        public void Close()
        {
            TryReconnect = false;
            Sending.Wait();
            Client.Close();
        }

        /// <remarks>Writes after the packets sent before it, without waiting: the caller may hold the lock</remarks>
        private void Send(JObject packet)
        {
            // The writer is captured now, so a packet queued before a reconnect is not written to
            // the new stream.
            var writer = Writer;
            Sending = Sending.ContinueWith(task =>
            {
                // Errors are swallowed so that one failed write does not fault the chain and stop
                // every later send.
                try
                {
                    Serializer.Serialize(writer, packet);
                    writer.WriteLine();
                    writer.Flush();
                }
                catch
                {
                }
            });
        }

        private void OnDatabaseChanged(IEnumerable<string> paths, object sender)
        {
            // Changes applied from this peer's own packets are not sent back to it.
            if (sender == this)
            {
                return;
            }

            if (paths.Contains(""))
            {
                // A change at "" is expanded per top-level property: with root {"a":1,"b":2} it
                // sends paths "a" and "b".
                paths = (Database.Get("") as JObject).Properties().Select(x => x.Name);
            }

            /* the items after a removed one move up: send their whole array */
            paths = paths.Select(x => Database.Get(Path.GetDirectoryName(x)) is JArray ? Path.GetDirectoryName(x) : x);

            // For example, removing "list/2" leaves Database.Get("list") an array, so "list"
            // itself is sent as one set packet.
            foreach (var path in paths)
            {
                // An InvalidOperationException from a path whose parent is gone or not a container
                // skips only that path.
                try
                {
                    // A path that no longer resolves is announced as a remove.
                    if (Database.Get(path) == null)
                    {
                        Send(new JObject
                        {
                            ["action"] = "remove",
                            ["path"] = path,
                        });
                        continue;
                    }

                    var packet = new JObject
                    {
                        ["action"] = "set",
                        ["path"] = path,
                        ["value"] = JToken.FromObject(Database.Get(path)),
                    };
                    Send(packet);
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        private void HandleSet(JObject request)
        {
            var path = request["path"].ToObject<string>();
            var value = request["value"];

            if (path == null || value == null)
            {
                return;
            }

            // Passing this as the sender keeps the change from being echoed to the same peer,
            // while other subscribers still get it.
            Database.Set(path, value, this);
        }

        public async Task HandleAsync()
        {
            // A client loops connect-then-read until Close clears TryReconnect; a server-side
            // instance runs once.
            do
            {
                await Reconnect();
                await HandleClientAsync();
            }
            while (TryReconnect);

            /* just in case:
             * we don't want to receive updates and keep a lot of objects in memory over time
             * when we can no longer do anything about it */
            lock (Database)
            {
                // Removes only this instance's OnDatabaseChanged entries and leaves other
                // subscribers on the shared database.
                Database.Callbacks.RemoveAll(x => x.Extra == OnDatabaseChanged);
            }
        }

        private async Task HandleClientAsync()
        {
            while (Client.Connected)
            {
                try
                {
                    var line = await Reader.ReadLineAsync();
                    if (line == null)
                    {
                        Client.Close();
                        break;
                    }

                    if (string.IsNullOrEmpty(line))
                    {
                        continue;
                    }

                    // Each line is one complete JSON request, and a malformed line throws and is
                    // skipped by the catch below.
                    var request = JObject.Parse(line);

                    var action = (string)request["action"];
                    // The lock serializes requests from all connections that share this database.
                    lock (Database)
                    {
                        switch (action)
                        {
                            case "on":
                                Database.On((string)request["path"], OnDatabaseChanged);
                                if (Database.Get((string)request["path"]) != null)
                                {
                                    // The sender is null, so the current value is sent back at
                                    // once even though this handler is the one subscribing.
                                    OnDatabaseChanged(new[] { (string)request["path"] }, null);
                                }
                                break;
                            case "off":
                                Database.Off((string)request["path"], OnDatabaseChanged);
                                break;
                            case "set":
                                HandleSet(request);
                                break;
                            case "remove":
                                Database.Remove((string)request["path"], this);
                                break;
                        }
                    }
                }
                catch
                {
                    // Any error only skips to the next loop check, and the loop ends once
                    // Client.Connected turns false.
                    continue;
                }
            }
        }

        private async Task Reconnect()
        {
            // Retries every 100 ms until connected or until TryReconnect is cleared.
            while (TryReconnect && (Client == null || !Client.Connected))
            {
                try
                {
                    Client = new TcpClient();
                    await Client.ConnectAsync(EndPoint.Address, EndPoint.Port);
                }
                catch
                {
                    Thread.Sleep(100); /* don't overwhelm the CPU */
                    continue;
                }
            }

            if (!Client.Connected)
            {
                return;
            }

            lock (Database)
            {
                Reader = new StreamReader(Client.GetStream());
                Writer = new StreamWriter(Client.GetStream());
                // Re-sends the local subscriptions, collapsed to covering prefixes and without
                // this instance's own root subscription, so the new connection pushes their data
                // again.
                foreach (var path in Database.Callbacks.MinimumLocal(OnDatabaseChanged))
                {
                    var packet = new JObject
                    {
                        ["action"] = "on",
                        ["path"] = path,
                    };
                    Send(packet);
                }
            }
        }

        public void On(string path, Action<IEnumerable<string>, object> action)
        {
            lock (Database)
            {
                var packet = new JObject
                {
                    ["action"] = "on",
                    ["path"] = path,
                };
                // The on packet is queued before the local callback is added, and the server
                // answers with the current value if there is one.
                Send(packet);
                Database.On(path, action);
            }
        }

        public void Off(string path, Action<IEnumerable<string>, object> action)
        {
            lock (Database)
            {
                var packet = new JObject
                {
                    ["action"] = "off",
                    ["path"] = path,
                };
                Send(packet);
                Database.Off(path, action);
            }
        }

        public void Set(string path, JToken value)
        {
            lock (Database)
            {
                // The local change reaches OnDatabaseChanged with a null sender and is forwarded
                // to the peer.
                Database.Set(path, value);
            }
        }

        public bool Remove(string path)
        {
            lock (Database)
            {
                return Database.Remove(path);
            }
        }

        public JToken Get(string path)
        {
            lock (Database)
            {
                return Database.Get(path);
            }
        }
    }
}
