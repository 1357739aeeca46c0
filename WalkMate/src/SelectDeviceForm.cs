/*
 * Asks the service for devices with getdevs, offers each device element as a choice, and on a
 * choice requests getdevevts for that device over the form's period, expecting the reply under
 * device_events.
 */
namespace WalkMate
{
  using System;
  using System.Xml.Linq;

  using SolutionCommons;

  /// <summary>
  /// События выбранного жезла за период.
  /// </summary>
  public class SelectDeviceForm : EventListForm
  {
    public SelectDeviceForm(LogDelegate l, MessageSocket socket, DateTime fromUtc, DateTime tillUtc)
      : base(l, socket, fromUtc, tillUtc)
    {
      Text = "События жезла";
      // A device named A with number 7 is listed as "A (№ 7)".
      RequestChoices(new XElement("getdevs"), reply => reply.Elements("device"),
        device => String.Format("{0} (№ {1})", device.Element("name").Value, device.Element("number").Value));
    }

    protected override void OnChoice(XElement device)
    {
      // The device's uuid element is copied whole into a device element, so the request carries
      // device/uuid.
      RequestEvents(new XElement("getdevevts", new XElement("device", device.Element("uuid"))), "device_events");
    }
  }
}
