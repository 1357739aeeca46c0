/*
 * Opens the TLS connection to the service, sends a connect request, then waits for the reply with
 * the same ack number. OkBtn_Click runs on the UI thread and only sends. The reply arrives on the
 * socket's receive thread in MessageCallback, which sends results back through _uicontext. Both
 * MessageCallback and the caller's receiver are subscribed before the request goes out, so the
 * receiver sees every message from the start. On success the socket stays open and is exposed
 * through Socket; on refusal the receiver is removed and the socket closed.
 */
namespace WalkMate
{
  using System;
  using System.Configuration;
  using System.Net.Security;
  using System.Net.Sockets;
  using System.Security.Cryptography;
  using System.Security.Cryptography.X509Certificates;
  using System.Text;
  using System.Threading;
  using System.Windows.Forms;
  using System.Xml.Linq;

  using SolutionCommons;

  /// <summary>
  /// Вход в службу: логин и пароль (передаётся так, как служба его хранит: base64 от SHA-256 его
  /// текста в UTF-8). При отказе показывает причину и даёт попробовать снова.
  /// </summary>
  public partial class LoginForm : Form
  {
    private const int ServicePort = 22352;
    /// <summary>
    /// Captured in the constructor, which runs on the UI thread, so results from the receive thread
    /// can be posted back to it.
    /// </summary>
    private SynchronizationContext _uicontext;
    private LogDelegate _log;
    private MessageSocket.MessageDelegate _receiver;
    private MessageSocket _socket;
    /// <summary>
    /// A random number, different for each attempt, that ties the service's connect reply to this
    /// request.
    /// </summary>
    private int _ack;

    internal MessageSocket Socket { get { return _socket; } }

    public LoginForm(LogDelegate l, MessageSocket.MessageDelegate receiver)
    {
      InitializeComponent();
      _uicontext = SynchronizationContext.Current;
      _log = l;
      _receiver = receiver;
    }

    private void OkBtn_Click(object sender, EventArgs e)
    {
      try
      {
        // The button stays disabled until Refused enables it again or a successful login closes
        // the form.
        OkBtn.Enabled = false;
        InfoLabel.Text = "Подключение...";
        // The same name is used for the TCP connection and as the target host that TLS checks the
        // certificate against.
        string server = ConfigurationManager.AppSettings["Server"] ?? "localhost";
        TcpClient tcp = new TcpClient(server, ServicePort);
        SslStream ssl = new SslStream(tcp.GetStream(), false, TrustedCertificate);
        ssl.AuthenticateAsClient(server);
        _socket = new MessageSocket(_log, ssl, null, 1024);
        _socket.OnMessage += MessageCallback;
        _socket.OnMessage += _receiver;
        _ack = CommonStatic.RandomNatural();
        using (SHA256 sha = SHA256.Create())
        {
          _socket.Send(new XElement("connect",
            new XElement("login", LoginBox.Text),
            new XElement("password", Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(PasswordBox.Text)))),
            new XElement("ack", _ack)));
        }
      }
      catch (Exception ex)
      {
        _log("Ошибка подключения к службе", ex, false);
        Refused(ex.Message);
      }
    }

    /// <summary>
    /// Сертификат службы принимается, если он есть среди доверенных корневых сертификатов этого
    /// компьютера (туда его устанавливает служба).
    /// </summary>
    private static bool TrustedCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
    {
      // A certificate whose chain already validates is accepted without looking in the store.
      if (errors == SslPolicyErrors.None)
      {
        return true;
      }
      X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
      try
      {
        store.Open(OpenFlags.ReadOnly);
        // Otherwise the certificate is accepted only when a certificate with the same thumbprint
        // is in the local machine's root store.
        return store.Certificates.Find(X509FindType.FindByThumbprint, new X509Certificate2(certificate).Thumbprint, false).Count > 0;
      }
      finally
      {
        store.Close();
      }
    }

    private void MessageCallback(object sender, MessageSocketEventArgs e)
    {
      // Ignores every message except a connect reply carrying this attempt's ack, including the
      // null end-of-channel notification.
      if (e == null || e.Message.Name.LocalName != "connect" || (string)e.Message.Element("ack") != _ack.ToString())
      {
        return;
      }
      MessageSocket socket = (MessageSocket)sender;
      // Handling stops after the first matching reply, so any later connect messages go only to
      // the receiver.
      socket.OnMessage -= MessageCallback;
      if (bool.Parse(e.Message.Element("status").Value))
      {
        // Echoes status true with the same ack to confirm the login to the service.
        socket.Send(new XElement("connect", new XElement("status", true), new XElement("ack", _ack)));
        // Posted because this runs on the receive thread. Setting DialogResult closes the modal
        // form.
        _uicontext.Post(arg => { DialogResult = DialogResult.OK; }, null);
      }
      else
      {
        // The receiver is removed before Close, so nothing more from this failed socket reaches
        // it.
        socket.OnMessage -= _receiver;
        socket.Close();
        _uicontext.Post(arg => Refused((string)e.Message.Element("exception")), null);
      }
    }

    private void Refused(String reason)
    {
      InfoLabel.Text = String.Format("Вход не выполнен:\n{0}", reason);
      OkBtn.Enabled = true;
    }
  }
}
