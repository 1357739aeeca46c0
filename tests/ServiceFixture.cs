/*
 * Starts the real service once for every test in the "service" collection, on a new temporary data
 * folder, and stops it when the collection ends. The constructor must point XDG_CONFIG_HOME at
 * that folder and create the settings key before the service starts; the service's database file
 * is then expected under this folder. Client opens a TLS connection, logs in with the SHA-256
 * Base64 hash of the password, and queues every incoming message. Next, Event and Command then
 * take messages from that queue in arrival order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SolutionCommons;
using WalkMateService;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WalkMate.Tests
{
    /// <summary>The service as Program runs it, started once on a fresh data folder.</summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Exposes the service's protected OnStart and OnStop so the fixture can run them without a
        /// service host.
        /// </summary>
        internal class TestService : WMService
        {
            internal void StartService() { OnStart(new string[0]); }
            internal void StopService() { OnStop(); }
        }

        internal TestService Service;
        internal string DataFolder;

        public ServiceFixture()
        {
            DataFolder = Path.Combine(Path.GetTempPath(), "wm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataFolder);
            // The service's files go under this variable, and a later test finds the database file
            // inside DataFolder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataFolder);
            WalkMateService.Program.CreateSettingsKey();
            Service = new TestService();
            Service.StartService();
        }

        public void Dispose()
        {
            Service.StopService();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes with SHA-256 and returns Base64. The same hash is what the client
        /// sends at login and what the seeded admin's PASSWORD holds.
        /// </summary>
        internal static string Hash(string password)
        {
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(password)));
        }

        /// <summary>A client's TLS session: the login reply, then every message that arrives.</summary>
        internal class Client : IDisposable
        {
            internal MessageSocket Socket;
            internal XElement Reply;
            internal BlockingCollection<XElement> Messages = new BlockingCollection<XElement>();
            internal bool Closed;
            internal bool AutoAck = true;

            internal Client(string login, string password)
            {
                var tcp = new TcpClient("localhost", 22352);
                var ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true);
                ssl.AuthenticateAsClient("localhost");
                Socket = new MessageSocket(null, ssl, null, 1024);
                // A null message means the socket has closed; anything else is queued for Next.
                Socket.OnMessage += (s, e) => { if (e == null) Closed = true; else Messages.Add(e.Message); };
                Socket.Send(new XElement("connect", new XElement("login", login), new XElement("password", Hash(password)), new XElement("ack", 5)));
                // The reply must echo ack 5. Only a successful reply (status true) is confirmed
                // with a second connect message.
                Reply = Next("connect");
                if (bool.Parse(Reply.Element("status").Value))
                    Socket.Send(new XElement("connect", new XElement("status", true), new XElement("ack", 5)));
            }

            /// <summary>
            /// Takes messages in order and throws away any whose name does not match. While AutoAck
            /// is on, each pushed "e" event is acknowledged with "ea" and its ack, even when it is
            /// skipped. The timeout restarts on every message taken, so many unrelated messages can
            /// stretch the total wait.
            /// </summary>
            internal XElement Next(string name, int seconds = 20)
            {
                XElement m;
                while (Messages.TryTake(out m, seconds * 1000))
                {
                    if (m.Name == "e" && AutoAck)
                        Socket.Send(new XElement("ea", m.Element("ack").Value));
                    if (m.Name == name)
                        return m;
                }
                throw new TimeoutException("No " + name + " message.");
            }

            /// <summary>Waits for a pushed event of that type.</summary>
            internal XElement Event(string type, int seconds = 20)
            {
                XElement e;
                // Events of other types are taken from the queue and lost to later calls.
                while ((e = Next("e", seconds)).Element("type").Value != type) { }
                return e;
            }

            /// <summary>Sends a command with a fresh ack and waits for its reply.</summary>
            internal XElement Command(XElement command)
            {
                int ack = CommonStatic.RandomNatural();
                command.Add(new XElement("ack", ack));
                Socket.Send(command);
                XElement r;
                // Replies "ca" to other commands are skipped until one carries this command's
                // random ack.
                while ((r = Next("ca")).Element("ack").Value != ack.ToString()) { }
                return r;
            }

            public void Dispose()
            {
                Socket.Close();
            }
        }
    }

    /// <summary>
    /// xUnit creates one ServiceFixture for all classes in this collection and disposes it after
    /// the last of them.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
