namespace WalkMate
{
  using System;
  using System.Threading;
  using System.Windows.Forms;

  using SolutionCommons;

  public partial class ReportSelectForm : Form, ILoggedClass
  {
    private SynchronizationContext _uicontext;
    private LogDelegate _l;
    private MessageSocket _socket;
    private bool fc;
    private bool tc;

    public ReportSelectForm(LogDelegate l, MessageSocket socket)
    {
        if (socket == null)
        {
            throw new ArgumentNullException();
        }

      InitializeComponent();
      _uicontext = SynchronizationContext.Current;
      _l = l;
      _socket = socket;
      // Snap the initial picker values at once, so a report opened without touching the pickers
      // still covers whole days.
      RoundFrom();
      RoundTill();
    }

    /// <summary>
    /// Logging failures are swallowed so a broken log delegate cannot break a button handler.
    /// </summary>
    public void Log(String m, Exception e = null, bool s = false)
    {
      try
      {
        if (_l != null)
        {
          _l(m, e, s);
        }
      }
      catch
      {
      }
    }

    private void RouteLogBtn_Click(object sender, EventArgs e)
    {
      try
      {
        // The pickers hold local time, and the report forms receive the range converted to UTC.
        using (SelectRouteForm form = new SelectRouteForm(_l, _socket, FromTimePicker.Value.ToUniversalTime(), TillTimePicker.Value.ToUniversalTime()))
        {
          form.ShowDialog();
        }
      }
      catch (Exception ex)
      {
        Log("Ошибка создания формы выбора сотрудника", ex);
      }
    }

    private void UserLogBtn_Click(object sender, EventArgs e)
    { 
      try
      {
        using (SelectUserForm form = new SelectUserForm(_l, _socket, FromTimePicker.Value.ToUniversalTime(), TillTimePicker.Value.ToUniversalTime()))
        {
          form.ShowDialog();
        }
      }
      catch (Exception ex)
      {
        Log("Ошибка создания формы выбора сотрудника", ex);
      }
    }

    private void DeviceLogBtn_Click(object sender, EventArgs e)
    {
      try
      {
        using (SelectDeviceForm form = new SelectDeviceForm(_l, _socket, FromTimePicker.Value.ToUniversalTime(), TillTimePicker.Value.ToUniversalTime()))
        {
          form.ShowDialog();
        }
      }
      catch (Exception ex)
      {
        Log("Ошибка создания формы выбора жезла", ex);
      }
    }

    private void SystemLogBtn_Click(object sender, EventArgs e)
    {
      try
      {
        using (SystemLogForm form = new SystemLogForm(_l, _socket, FromTimePicker.Value.ToUniversalTime(), TillTimePicker.Value.ToUniversalTime()))
        {
          form.ShowDialog();
        }
      }
      catch (Exception ex)
      {
        Log("Ошибка создания формы системного журнала", ex);
      }
    }

    private void FromTimePicker_ValueChanged(object sender, EventArgs e)
    {
      RoundFrom();
    }

    private void RoundFrom()
    {
      // Setting Value inside ValueChanged raises the event again, and the flag stops that nested
      // call from recursing.
      if (!this.fc)
      {
        this.fc = true;
        this.FromTimePicker.Value = this.FromTimePicker.Value.Date;
        this.fc = false;
      }
    }


    private void TillTimePicker_ValueChanged(object sender, EventArgs e)
    {
      RoundTill();
    }

    private void RoundTill()
    {
      if (!this.tc)
      {
        this.tc = true;
        // 86399 seconds is 23:59:59, so the end day is included: picking 5 March gives 5 March
        // 23:59:59.
        this.TillTimePicker.Value = this.TillTimePicker.Value.Date.AddSeconds(86399);
        this.tc = false;
      }
    }
  }
}
