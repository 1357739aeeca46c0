namespace WalkMate
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Threading;
  using System.Windows.Forms;
  using System.Xml.Linq;

  using SolutionCommons;

  /// <summary>
  /// Общая часть отчётов: список событий за период (в UTC) и, где он нужен, выбор того, о чём
  /// отчёт. Запросы идут по общему каналу со своими номерами подтверждения; при закрытии форма
  /// отписывается от канала.
  /// </summary>
  public partial class EventListForm : Form
  {
    private LogDelegate _log;
    private MessageSocket _socket;
    private ServerRequests _requests;
    private DateTime _from;
    private DateTime _till;

    /// <summary>
    /// Элемент списка выбора: запись службы и её название.
    /// </summary>
    protected class Choice
    {
      internal XElement Item;
      internal String Text;

      public override String ToString()
      {
        return Text;
      }
    }

    public EventListForm()
    {
      InitializeComponent();
    }

    public EventListForm(LogDelegate l, MessageSocket socket, DateTime fromUtc, DateTime tillUtc) : this()
    {
      if (socket == null)
      {
        throw new ArgumentNullException();
      }
      _log = l;
      _socket = socket;
      _from = fromUtc;
      _till = tillUtc;
      _requests = new ServerRequests(socket, SynchronizationContext.Current);
      _socket.OnMessage += MessageCallback;
    }

    private void MessageCallback(object sender, MessageSocketEventArgs e)
    {
      if (e != null)
      {
        _requests.Receive(e.Message);
      }
    }

    private void EventListForm_FormClosed(object sender, FormClosedEventArgs e)
    {
      if (_socket != null)
      {
        _socket.OnMessage -= MessageCallback;
      }
    }

    /// <summary>
    /// Запрашивает список для выбора; выбор пункта вызывает OnChoice.
    /// </summary>
    protected void RequestChoices(XElement command, Func<XElement, IEnumerable<XElement>> items, Func<XElement, String> text)
    {
      ChoiceBox.Visible = true;
      _requests.Send(command, reply =>
        {
          if (Ok(reply))
          {
            ChoiceBox.Items.AddRange(items(reply).Select(item => new Choice { Item = item, Text = text(item) }).ToArray());
          }
        });
    }

    protected virtual void OnChoice(XElement item)
    {
    }

    private void ChoiceBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      Choice c = ChoiceBox.SelectedItem as Choice;
      if (c != null)
      {
        OnChoice(c.Item);
      }
    }

    /// <summary>
    /// Запрашивает события за период и показывает их со временем в местном часовом поясе;
    /// checkpoint даёт название контрольной точки по тому, что о ней прислала служба.
    /// </summary>
    protected void RequestEvents(XElement command, String root, Func<String, String> checkpoint = null)
    {
      EventsList.Items.Clear();
      StatusLabel.Text = "Загрузка...";
      command.Add(new XElement("from", _from.ToString("o")), new XElement("till", _till.ToString("o")));
      _requests.Send(command, reply =>
        {
          if (!Ok(reply))
          {
            return;
          }
          foreach (XElement evt in reply.Element(root).Elements("event"))
          {
            String cp = evt.Element("checkpoint").Value;
            EventsList.Items.Add(new ListViewItem(new String[] {
              DateTime.Parse(evt.Element("datetime").Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime().ToString("G"),
              evt.Element("type").Value,
              evt.Element("state").Value,
              (checkpoint == null || cp == String.Empty) ? cp : checkpoint(cp),
              evt.Element("device").Value,
              evt.Element("user").Value,
              evt.Element("misc_info").Value }));
          }
          StatusLabel.Text = String.Format("Событий за период: {0}", EventsList.Items.Count);
        });
    }

    private bool Ok(XElement reply)
    {
      if (ServerRequests.Ok(reply))
      {
        return true;
      }
      StatusLabel.Text = String.Format("Ошибка получения данных:\n{0}", (string)reply.Element("exception"));
      if (_log != null)
      {
        _log(StatusLabel.Text, null, false);
      }
      return false;
    }
  }
}
