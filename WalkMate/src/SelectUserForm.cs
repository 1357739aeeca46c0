/*
 * Offers the users from a getusers reply and, on a choice, requests getusrevts for that user's
 * uuid over the form's period, expecting the reply under user_events.
 */
namespace WalkMate
{
  using System;
  using System.Xml.Linq;

  using SolutionCommons;

  /// <summary>
  /// Действия выбранного сотрудника за период.
  /// </summary>
  public class SelectUserForm : EventListForm
  {
    public SelectUserForm(LogDelegate l, MessageSocket socket, DateTime fromUtc, DateTime tillUtc)
      : base(l, socket, fromUtc, tillUtc)
    {
      Text = "Действия сотрудника";
      // Parts are joined with single spaces and only the ends are trimmed, so a user with empty
      // first and middle names shows just the last name, while an empty first name alone leaves
      // two spaces inside.
      RequestChoices(new XElement("getusers"), reply => reply.Elements("user"),
        user => String.Join(" ", user.Element("lastname").Value, user.Element("firstname").Value, user.Element("middlename").Value).Trim());
    }

    protected override void OnChoice(XElement user)
    {
      RequestEvents(new XElement("getusrevts", new XElement("user", user.Element("uuid"))), "user_events");
    }
  }
}
