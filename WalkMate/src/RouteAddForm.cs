/*
 * Reads the route stored on a device and saves it under a name the user types, through two request
 * and reply exchanges over the shared message socket. On load it sends a routeread command with a
 * random ack. MessageCallback is subscribed in the constructor and removed on close; it matches
 * "ca" replies against that ack and against the ack of the routeadd that NextBtn_Click sends
 * later. A successful read keeps the reply so its passes can be resent with the name, and a
 * successful add turns the button into a close button with an OK result.
 */
namespace WalkMate
{
  using System;
  using System.Data;
  using System.Linq;
  using System.Threading;
  using System.Windows.Forms;
  using System.Xml.Linq;
  using System.Xml.XPath;

  using SolutionCommons;

  public partial class RouteAddForm : Form
  {
    private SynchronizationContext _uicontext;
    private LogDelegate _log;
    private MessageSocket _socket;
    /// <summary>
    /// Its adapter element identifies the device this dialog serves, and disconnect events for
    /// other adapters are ignored.
    /// </summary>
    private MessageSocketEventArgs _start;
    private int _readack;
    private int _addack;
    /// <summary>
    /// The successful routeread reply. NextBtn_Click copies its pass elements into routeadd, and
    /// the button stays disabled until this field is set.
    /// </summary>
    private XElement _route;
    

    /// <summary>
    /// Reads the route held on the device, then saves it under the typed name. Replies arrive on
    /// the shared socket and are matched by the ack numbers in _readack and _addack.
    /// </summary>
    public RouteAddForm(LogDelegate l, MessageSocket socket, MessageSocketEventArgs start)
    {
        if (socket == null)
        {
            throw new ArgumentNullException();
        }

      InitializeComponent();
      _uicontext = SynchronizationContext.Current;
      _log = l;
      _start = start;
      _socket = socket;
      _socket.OnMessage += MessageCallback;
    }

    /// <summary>
    /// Runs on whatever thread the socket raises OnMessage on, so every control change goes through
    /// _uicontext. A malformed reply, such as a missing element or a bad number, ends in the catch
    /// and is only logged.
    /// </summary>
    private void MessageCallback(object sender, MessageSocketEventArgs e)
    {
      try
      {
        if (e != null)
        {
          XElement xe = e.Message;
          switch (xe.Name.LocalName)
          {
            case "e":
              String type = xe.Element("type").Value;
              switch (type)
              {
                case "DeviceDisconnected":
                case "DeviceConnectionFail":
                  if (xe.Element("adapter").Value == _start.Message.Element("adapter").Value)
                  {
                    _uicontext.Send(
                      arg =>
                      {
                        DialogResult = DialogResult.Cancel;
                      }, null);
                  }
                  break;
              }
              break;

            case "ca":
              // Replies whose ack matches neither pending command fall through both checks
              // untouched.
              if (int.Parse(xe.Element("ack").Value) == _readack)
              {
                if (bool.Parse(xe.Element("status").Value))
                {
                  int count = xe.Elements("pass").Count();
                  if (count > 0)
                  {
                    _route = xe;
                    // Passes are ordered by their numeric order element, and the first and last
                    // points are taken from this order.
                    var elements = xe.Elements("pass").OrderBy(item => int.Parse(item.Element("order").Value));

                    // A route counts as a loop when it starts and ends at the same point and has
                    // more than one pass, so a single pass is always linear. For example, points
                    // A, B, C, A give a loop and A, B, C a linear route.
                    bool loop = elements.First().Element("point").Value == elements.Last().Element("point").Value && elements.Count() > 1;

                    SetLabelText(String.Format("Считан {0} маршрут из {1}.", loop ? "кольцевой" : "линейный", CommonStatic.FormatNumber(count, "пунктов", "пункта", "пунктов")));
                    _uicontext.Send(arg =>
                      {
                        NextBtn.Enabled = true;
                      }, null);
                  }
                  else
                  {
                    SetLabelText("Память жезла пуста.");
                    if (Program.Tutorial != null)
                    {
                      Program.Tutorial.ShowPage(15, this, true);
                    }
                  }
                }
                else
                {
                  SetLabelText(String.Format("Ошибка считывания маршрута:\n{0}", xe.Element("exception").Value));
                  if (Program.Tutorial != null)
                  {
                    Program.Tutorial.ShowPage(10, this, true);
                  }
                }
              }

              if (int.Parse(xe.Element("ack").Value) == _addack)
              {
                if (bool.Parse(xe.Element("status").Value))
                {
                  SetLabelText("Маршрут успешно добавлен.");
                  _uicontext.Send(arg =>
                    {
                      NextBtn.Text = "Закрыть";
                      // With an OK DialogResult the button's next click closes the form.
                      // NextBtn_Click then sends nothing because the result is no longer None, and
                      // FormClosed passes OK on to the form.
                      NextBtn.DialogResult = DialogResult.OK;
                      NextBtn.Enabled = true;
                    }, null);
                  if (Program.Tutorial != null)
                  {
                    Program.Tutorial.RouteLearned = true;
                    Program.Tutorial.ShowPage(9, this, true);
                  }
                }
                else
                {
                  SetLabelText(String.Format("Ошибка добавления маршрута:\n{0}", xe.Element("exception").Value));
                  // The name can be corrected and the add tried again.
                  _uicontext.Send(arg =>
                    {
                      NameTextBox.Enabled = true;
                      NextBtn.Enabled = true;
                    }, null);
                  if (Program.Tutorial != null)
                  {
                    Program.Tutorial.ShowPage(10, this, true);
                  }
                }
              }
              break;
          }
        }
      }
      catch (Exception ex)
      {
        Log("Ошибка общей обработки события", ex);
      }
    }

    public void Log(String message, Exception e = null, bool showmethod = false)
    {
      try
      {
        if (_log != null)
        {
          _log(message, e, showmethod);
        }
      }
      catch
      {
      }
    }

    private void RouteAddForm_FormClosed(object sender, FormClosedEventArgs e)
    {
      // Unsubscribing keeps the socket from calling into a closed form.
      _socket.OnMessage -= MessageCallback;
      // The OK result is copied so callers see success even when the form is closed some other way
      // after the add.
      if (NextBtn.DialogResult == DialogResult.OK)
      {
        DialogResult = DialogResult.OK;
      }
    }

    private void RouteAddForm_Load(object sender, EventArgs e)
    {
      try
      {
        if (Program.Tutorial != null)
        {
          Program.Tutorial.ShowPage(14, this, true);
        }
      }
      catch (Exception ex)
      {
        Log("Ошибка показа формы обучения", ex);
      }

      try
      {
        // A fresh random ack marks this read so its reply can be told apart from other traffic on
        // the shared socket.
        _readack = CommonStatic.RandomNatural();
        _socket.Send(new XElement("routeread",
          new XElement("ack", _readack)));
        SetLabelText("Считывание маршрута...");
      }
      catch (Exception ex)
      {
        Log("Ошибка отправки команды чтения маршрута", ex);
        SetLabelText(String.Format("Ошибка отправки команды чтения маршрута:\n{0}", ex.Message));
        if (Program.Tutorial != null)
        {
          Program.Tutorial.ShowPage(10, this, true);
        }
      }
    }

    private void SetLabelText(String text)
    {
      _uicontext.Send(arg =>
        {
          InfoLabel.Text = text;
        }, null);
    }

    private void NextBtn_Click(object sender, EventArgs e)
    {
      try
      {
        // None means the add has not succeeded yet; after success a click only closes the dialog
        // through the button's DialogResult.
        if (NextBtn.DialogResult == DialogResult.None)
        {
          SetLabelText("Подождите...");
          _uicontext.Send(arg =>
            {
              // Inputs are locked while the add is pending so a second routeadd can't be sent, and
              // the reply handler re-enables them on failure.
              NameTextBox.Enabled = false;
              NextBtn.Enabled = false;
            }, null);

          // The routeadd carries the typed name plus the stored passes unchanged, with a new ack
          // that the reply handler compares against.
          _addack = CommonStatic.RandomNatural();
          _socket.Send(new XElement("routeadd",
            new XElement("route", 
              new XElement("name", NameTextBox.Text), _route.Elements("pass")), 
              new XElement("ack", _addack)));
        }
      }
      catch (Exception ex)
      {
        Log("Ошибка отправки команды добавления маршрута", ex);
        SetLabelText(String.Format("Ошибка отправки команды добавления маршрута:\n{0}", ex.Message));
        NameTextBox.Enabled = true;
        NextBtn.Enabled = true;
        if (Program.Tutorial != null)
        {
          Program.Tutorial.ShowPage(10, this, true);
        }
      }
    }
  }
}
