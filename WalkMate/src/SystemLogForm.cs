/*
 * Requests every system event over the form's period straight from the constructor, with no choice
 * step; system_events is the root element that GetSystemEvents gives its reply.
 */
namespace WalkMate
{
  using System;
  using System.Xml.Linq;

  using SolutionCommons;

  /// <summary>
  /// Все события системы за период.
  /// </summary>
  public class SystemLogForm : EventListForm
  {
    public SystemLogForm(LogDelegate l, MessageSocket socket, DateTime fromUtc, DateTime tillUtc)
      : base(l, socket, fromUtc, tillUtc)
    {
      Text = "Журнал системы";
      RequestEvents(new XElement("getevents"), "system_events");
    }
  }
}
