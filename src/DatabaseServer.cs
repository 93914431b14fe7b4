/*
 * Accepts TCP connections on loopback port 8080 and wraps each one in a RemoteDatabase over one
 * shared LocalDatabase, so all clients see the same tree.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Database
{
    public class DatabaseServer
    {
        private TcpListener Listener;
        private LocalDatabase Database;

        public DatabaseServer()
        {
            Listener = new TcpListener(IPAddress.Loopback, 8080);
            Database = new LocalDatabase();
        }

        public void Stop() => Listener.Stop();

        public async Task Listen()
        {
            Listener.Start();
            try
            {
                while (true)
                {
                    var client = new RemoteDatabase(await Listener.AcceptTcpClientAsync(), Database);
                    // This is not awaited, so the accept loop keeps running while each connection
                    // is served concurrently.
                    client.HandleAsync();
                }
            }
            catch
            {
                Listener.Stop();
            }
        }
    }
}
