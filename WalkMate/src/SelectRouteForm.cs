/*
 * Offers the check routes from the checkroutes element of a getcheckroutes reply by name. On a
 * choice it requests that route's passes with getrouteevts, keyed by the route's uuid, and expects
 * the reply under route_events.
 */
namespace WalkMate
{
  using System;
  using System.Linq;
  using System.Xml.Linq;

  using SolutionCommons;

  /// <summary>
  /// Проходы выбранного маршрута за период; контрольная точка называется по списку точек маршрута.
  /// </summary>
  public class SelectRouteForm : EventListForm
  {
    public SelectRouteForm(LogDelegate l, MessageSocket socket, DateTime fromUtc, DateTime tillUtc)
      : base(l, socket, fromUtc, tillUtc)
    {
      Text = "Проходы маршрута";
      RequestChoices(new XElement("getcheckroutes"), reply => reply.Element("checkroutes").Elements("route"), route => route.Element("name").Value);
    }

    protected override void OnChoice(XElement route)
    {
      // The extra resolver turns a checkpoint uuid into the name of the matching checkpoint
      // element inside the chosen route; a uuid with no match there is shown as it is.
      RequestEvents(new XElement("getrouteevts", new XElement("route", route.Element("uuid"))), "route_events",
        uuid => route.Elements("checkpoint").Where(cp => cp.Element("uuid").Value == uuid).Select(cp => cp.Element("name").Value).FirstOrDefault() ?? uuid);
    }
  }
}
