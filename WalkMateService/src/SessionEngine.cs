/*
 * Serves client connections. A background thread accepts TCP clients and hands each one to its own
 * thread for the TLS handshake and login, and each logged-in client becomes a ClientSession in a
 * shared list. Every member that reads or changes the list takes its lock and considers only
 * sessions that are still Active. PropagateEvent fans service events out to the sessions, and
 * Dispose stops accepting and terminates every session. The TLS certificate is found, restored or
 * created once, in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Linq;
using SolutionCommons;

namespace WalkMateService
{
    /// <summary>
    /// Принимает подключения клиентов по TLS, проверяет вход и ведёт список сессий.
    /// </summary>
    class SessionEngine : LoggedClass, IDisposable
    {
        internal const String CertificateName = "WalkMate";

        WMService _service;
        TcpListener _listener;
        Thread _acceptcycle;
        X509Certificate2 _cert;
        List<ClientSession> _sessions = new List<ClientSession>();

        internal SessionEngine(LogDelegate l, ushort port, WMService s) : base(l)
        {
            _service = s;
            // Сертификат из хранилища, иначе сохранённый в настройках службы (защищённый DPAPI для
            // учётной записи службы; не снимаемая защита ведёт к новому), иначе новый.
            _cert = CertEnroll.SSLRootCert(CertificateName, StoreName.Root, StoreLocation.LocalMachine);
            if (_cert == null)
            {
                // A setting that is missing or not a string gives null here and falls through to
                // enrolling a new certificate.
                String pfx = WMService.ReadServiceSetting("PFX") as String;
                if (pfx != null)
                    try { _cert = new X509Certificate2(ProtectedData.Unprotect(Convert.FromBase64String(pfx), null, DataProtectionScope.CurrentUser), "", X509KeyStorageFlags.Exportable); }
                    catch (CryptographicException) { }
            }
            // The new certificate names the host, localhost and each address of the host, so
            // clients that connect by any of these find a matching name.
            if (_cert == null)
                _cert = CertEnroll.EnrollSSLRootCert(CertificateName, "Служба WalkMate",
                    new String[] { Dns.GetHostName(), "localhost" }, Dns.GetHostAddresses(Dns.GetHostName()));

            // Listens on every local interface at the given port.
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            // The accept loop runs on a background thread so that the constructor returns and the
            // thread does not keep the process alive.
            _acceptcycle = new Thread(AcceptCycle);
            _acceptcycle.IsBackground = true;
            _acceptcycle.Start();
        }

        private void AcceptCycle()
        {
            while (true)
            {
                TcpClient c;
                // AcceptTcpClient throws once Dispose stops the listener, which ends the loop.
                try { c = _listener.AcceptTcpClient(); }
                catch { return; }
                // Each client gets its own thread, so a slow handshake or login does not hold up
                // other connections.
                Thread t = new Thread(Login);
                t.IsBackground = true;
                t.Start(c);
            }
        }

        /// <summary>
        /// Читает сообщение входа (login, password, ack); при неверном входе отвечает connect со
        /// status false и закрывает канал.
        /// </summary>
        private void Login(Object o)
        {
            TcpClient c = (TcpClient)o;
            SslStream ssl = null;
            try
            {
                ssl = new SslStream(c.GetStream(), false);
                // TLS 1.2 only, with no client certificate and no revocation check.
                ssl.AuthenticateAsServer(_cert, false, SslProtocols.Tls12, false);
                // The first message on the channel must be the login; its ack element is handed on
                // so the client can match the answer to its request.
                XElement message = MessageSocket.Receive(ssl);
                DatabaseEngine.WalkMateDataContext.USERS_record user = _service._db.UserByLogin(message.Element("login").Value);
                if (user == null || user.PASSWORD != message.Element("password").Value)
                {
                    // A short-lived MessageSocket carries only the refusal, which echoes the
                    // client's ack before both the socket and the TCP client are closed.
                    MessageSocket reply = new MessageSocket(Log, ssl, null, 1024);
                    reply.Send(new XElement("connect",
                        new XElement("status", false), new XElement("exception", "Неверное имя или пароль."), message.Element("ack")));
                    reply.Close();
                    c.Close();
                    return;
                }
                // From here on the session owns the TLS stream.
                ClientSession session = new ClientSession(user, ssl, ((IPEndPoint)c.Client.RemoteEndPoint).Address, _service, message.Element("ack"), Log);
                lock (_sessions)
                {
                    // Sessions that are no longer Active are dropped on each new login, so the
                    // list holds finished sessions only until the next client logs in.
                    _sessions.RemoveAll(item => !item.Active);
                    _sessions.Add(session);
                }
                // Readers that came online before this login raised their events earlier, so the
                // new session is told about each connected reader here.
                foreach (IDeviceAdapter a in _service._adapters.Where(item => item.DeviceConnected))
                    session.QueueEvent(new SystemEventArgs(SystemEventType.ReaderOnline, a));
            }
            catch (Exception e)
            {
                // Any failure during the handshake or login closes the TLS stream if it was
                // created, and always the TCP client.
                Log("Ошибка подключения клиента", e, false);
                if (ssl != null) ssl.Close();
                c.Close();
            }
        }

        /// <summary>
        /// Queued under the lock, so a session added by a concurrent login either gets the event
        /// here or is already in the list before it is sent.
        /// </summary>
        internal void PropagateEvent(SystemEventArgs e)
        {
            lock (_sessions)
                foreach (ClientSession s in _sessions.Where(item => item.Active))
                    s.QueueEvent(e);
        }

        internal Boolean AdminConnected
        {
            // True while any active session belongs to an administrator.
            get { lock (_sessions) return _sessions.Any(item => item.Active && item.IsAdmin); }
        }

        internal Boolean PortIsFree(String port)
        {
            // True when no active session has this port selected; for example, once one session
            // selects a port, PortIsFree returns false for it until that session ends.
            lock (_sessions) return !_sessions.Any(item => item.Active && item.SelectedPort == port);
        }

        public void Dispose()
        {
            // Stopping the listener ends AcceptCycle; then every session in the list is terminated
            // and the list is emptied.
            _listener.Stop();
            lock (_sessions)
            {
                foreach (ClientSession s in _sessions)
                    s.Terminate();
                _sessions.Clear();
            }
        }
    }
}
