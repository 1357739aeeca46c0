/*
 * Lets the user choose a period and opens one of four report dialogs for it. Each dialog gets the
 * shared logger, the socket and the period's bounds in UTC. The start picker is snapped to
 * midnight and the end picker to the last second of its day, both on construction and on every
 * change, so a period always covers whole local days.
 */
namespace WalkMate
{
  using System;
  using System.Threading;
  using System.Windows.Forms;

  using SolutionCommons;

  public partial class ReportSelectForm : Form, ILoggedClass
  {
    private SynchronizationContext _uicontext;
    private LogDelegate _log;
    private MessageSocket _socket;
    private bool _fromrounding;
    /// <summary>
    /// Re-entry guards: assigning a picker's Value inside its own ValueChanged handler raises the
    /// event again, and these flags make that nested call do nothing.
    /// </summary>
    private bool _tillrounding;

    public ReportSelectForm(LogDelegate l, MessageSocket socket)
    {
        // A null socket is rejected before any control is built; a null logger is allowed because
        // Log skips it.
        if (socket == null)
        {
            throw new ArgumentNullException();
        }

      InitializeComponent();
      _uicontext = SynchronizationContext.Current;
      _log = l;
      _socket = socket;
      // The designer leaves the pickers at their default values, so they are snapped here once
      // before the form is shown.
      RoundFrom();
      RoundTill();
    }

    /// <summary>
    /// Forwards to the delegate given at construction and swallows any exception it throws, so a
    /// failing logger cannot break a click handler.
    /// </summary>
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

    private void RouteLogBtn_Click(object sender, EventArgs e)
    {
      try
      {
        // Local picker values are converted to UTC here, and the child form is disposed once its
        // modal dialog closes.
        using (SelectRouteForm form = new SelectRouteForm(_log, _socket, FromTimePicker.Value.ToUniversalTime(), TillTimePicker.Value.ToUniversalTime()))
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
        using (SelectUserForm form = new SelectUserForm(_log, _socket, FromTimePicker.Value.ToUniversalTime(), TillTimePicker.Value.ToUniversalTime()))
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
        using (SelectDeviceForm form = new SelectDeviceForm(_log, _socket, FromTimePicker.Value.ToUniversalTime(), TillTimePicker.Value.ToUniversalTime()))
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
        using (SystemLogForm form = new SystemLogForm(_log, _socket, FromTimePicker.Value.ToUniversalTime(), TillTimePicker.Value.ToUniversalTime()))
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
      if (!this._fromrounding)
      {
        this._fromrounding = true;
        this.FromTimePicker.Value = this.FromTimePicker.Value.Date;
        this._fromrounding = false;
      }
    }


    private void TillTimePicker_ValueChanged(object sender, EventArgs e)
    {
      RoundTill();
    }

    private void RoundTill()
    {
      if (!this._tillrounding)
      {
        this._tillrounding = true;
        // A day has 86400 seconds, so any time on the chosen day becomes that day's 00:00 plus
        // 86399 seconds, which is 23:59:59.
        this.TillTimePicker.Value = this.TillTimePicker.Value.Date.AddSeconds(86399);
        this._tillrounding = false;
      }
    }
  }
}
