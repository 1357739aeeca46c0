/*
 * The main window works on the socket that login opened. Start has to be called before the form
 * loads, because MainForm_Load sends getmap through _requests at once. MessageCallback runs on the
 * socket's receive thread. It acknowledges device event messages named e right away and keeps the
 * latest in _device, passes every other message to ServerRequests, and makes UI changes through
 * _uicontext. The map is held as one XElement in _map: saving a sector replaces it with the
 * editor's result, and adding a route reloads it from the service. Closing the window sends
 * disconnect and closes the socket.
 */
namespace WalkMate
{
  using System;
  using System.Linq;
  using System.Threading;
  using System.Windows.Forms;
  using System.Xml.Linq;

  using SolutionCommons;

  /// <summary>
  /// Главное окно: редактор секторов карты, отчёты и добавление маршрута с жезла. События службы
  /// подтверждаются сразу, состояние жезла по последнему из них показано внизу.
  /// </summary>
  public partial class MainForm : Form
  {
    private SynchronizationContext _uicontext;
    private LogDelegate _log;
    private MessageSocket _socket;
    private ServerRequests _requests;
    private XElement _map;
    /// <summary>
    /// Written by the receive thread and read on the UI thread; it holds the most recent device
    /// event.
    /// </summary>
    private MessageSocketEventArgs _device;
    /// <summary>
    /// The adapter port that the service last accepted in a portselect request, so adding a route
    /// on the same port skips the request.
    /// </summary>
    private string _port;

    public MainForm(LogDelegate l)
    {
      InitializeComponent();
      _uicontext = SynchronizationContext.Current;
      _log = l;
    }

    internal void Start(MessageSocket socket)
    {
      _socket = socket;
      _requests = new ServerRequests(socket, _uicontext);
    }

    internal void MessageCallback(object sender, MessageSocketEventArgs e)
    {
      try
      {
        // A null argument means the channel has ended, so only a notice is shown.
        if (e == null)
        {
          _uicontext.Post(arg => { StateLabel.Text = "Связь со службой потеряна."; }, null);
          return;
        }
        XElement xe = e.Message;
        // Device events are acknowledged by sending ea with the event's own ack value back on the
        // same socket.
        if (xe.Name.LocalName == "e")
        {
          ((MessageSocket)sender).Send(new XElement("ea", xe.Element("ack").Value));
          _device = e;
          _uicontext.Post(arg =>
            {
              StateLabel.Text = String.Format("Жезл {0} на порту {1}: {2}", xe.Element("devnum").Value, xe.Element("adapter").Value, xe.Element("type").Value);
            }, null);
        }
        else if (_requests != null)
        {
          _requests.Receive(xe);
        }
      }
      catch (Exception ex)
      {
        _log("Ошибка обработки сообщения службы", ex, false);
      }
    }

    private void MainForm_Load(object sender, EventArgs e)
    {
      LoadMap();
    }

    private void LoadMap()
    {
      _requests.Send(new XElement("getmap"), reply =>
        {
          if (!ServerRequests.Ok(reply))
          {
            StateLabel.Text = String.Format("Ошибка загрузки карты:\n{0}", reply.Element("exception").Value);
            return;
          }
          // Replaces the whole cached map, and the tree is rebuilt from it.
          _map = reply.Element("routemapdata");
          SectorTree.Nodes.Clear();
          foreach (XElement sector in _map.Elements("sector"))
          {
            // The node's Tag keeps the sector element it was made from.
            SectorTree.Nodes.Add(new TreeNode(sector.Element("name").Value) { Tag = sector });
          }
        });
    }

    private void SectorTree_AfterSelect(object sender, TreeViewEventArgs e)
    {
      Sector.LoadSector(e.Node, _map, VertexMenu);
      SectorNameBox.Text = e.Node.Text;
    }

    private void InsertItem_Click(object sender, EventArgs e)
    {
      Sector.InsertVertex(sender);
    }

    private void DeleteItem_Click(object sender, EventArgs e)
    {
      try
      {
        Sector.DeleteVertex(sender);
      }
      catch (Exception ex)
      {
        _log("Ошибка удаления точки", ex, false);
      }
    }

    private void SaveBtn_Click(object sender, EventArgs e)
    {
      // No sector has been loaded into the editor yet.
      if (Sector.UUID == null)
      {
        return;
      }
      // The node is captured now, so a successful reply renames the node that was selected at save
      // time even if the selection changes before the reply arrives.
      TreeNode node = SectorTree.SelectedNode;
      string name = SectorNameBox.Text;
      // The UUID is read before SaveSector replaces _map, then used to find the sector again in
      // the new map.
      string uuid = Sector.UUID.ToString();
      _map = Sector.SaveSector(_map, name);
      // Single throws if the new map holds no sector with this UUID, or more than one.
      XElement sector = _map.Elements("sector").Single(item => item.Element("uuid").Value == uuid);
      // The request carries the sector's child elements plus every rts element whose sector_uuid
      // matches this sector.
      _requests.Send(new XElement("sectorup", sector.Elements(),
        _map.Elements("rts").Where(item => item.Element("sector_uuid").Value == uuid)), reply =>
        {
          if (ServerRequests.Ok(reply))
          {
            StateLabel.Text = "Сектор сохранён.";
            node.Text = name;
          }
          else
          {
            StateLabel.Text = String.Format("Ошибка сохранения сектора:\n{0}", reply.Element("exception").Value);
          }
        });
    }

    private void ReportsBtn_Click(object sender, EventArgs e)
    {
      using (ReportSelectForm form = new ReportSelectForm(_log, _socket))
      {
        form.ShowDialog(this);
      }
    }

    private void RouteAddBtn_Click(object sender, EventArgs e)
    {
      // A local copy is taken because the receive thread may replace _device while the request is
      // pending.
      MessageSocketEventArgs device = _device;
      if (device == null)
      {
        StateLabel.Text = "Жезл не подключён.";
        return;
      }
      string port = device.Message.Element("adapter").Value;
      if (port == _port)
      {
        ShowRouteAdd(device);
        return;
      }
      _requests.Send(new XElement("portselect", new XElement("port", port)), reply =>
        {
          if (!ServerRequests.Ok(reply))
          {
            StateLabel.Text = String.Format("Порт жезла недоступен:\n{0}", reply.Element("exception").Value);
            return;
          }
          // The port is remembered only after the service accepts it, so a failed selection is
          // tried again on the next click.
          _port = port;
          ShowRouteAdd(device);
        });
    }

    private void ShowRouteAdd(MessageSocketEventArgs device)
    {
      using (RouteAddForm form = new RouteAddForm(_log, _socket, device))
      {
        if (form.ShowDialog(this) == DialogResult.OK)
        {
          // A confirmed route changes the map on the service side, so it is loaded again.
          LoadMap();
        }
      }
    }

    private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
    {
      try
      {
        // Errors from disconnect or Close are only logged, since the channel may already be gone
        // when the window closes.
        _socket.Send(new XElement("disconnect", new XElement("ack", CommonStatic.RandomNatural())));
        _socket.Close();
      }
      catch (Exception ex)
      {
        _log("Ошибка отключения от службы", ex, false);
      }
    }
  }
}
