/*
 * Pairs each request sent on the shared MessageSocket with its reply. Send tags the command with a
 * random ack and records the handler; Receive, fed every incoming message, takes the handler out
 * by that ack and posts it to the window's SynchronizationContext.
 */
namespace WalkMate
{
  using System;
  using System.Collections.Generic;
  using System.Threading;
  using System.Xml.Linq;

  using SolutionCommons;

  /// <summary>
  /// Запросы к службе по общему каналу: ответ ca находится по своему номеру подтверждения и
  /// передаётся обработчику в потоке окна; ответы на чужие запросы пропускаются.
  /// </summary>
  class ServerRequests
  {
    private MessageSocket _socket;
    private SynchronizationContext _uicontext;
    private Dictionary<int, Action<XElement>> _pending = new Dictionary<int, Action<XElement>>();

    internal ServerRequests(MessageSocket socket, SynchronizationContext uicontext)
    {
      _socket = socket;
      _uicontext = uicontext;
    }

    internal void Send(XElement command, Action<XElement> reply)
    {
      // The handler is stored before the command goes out, so a reply that arrives on the
      // receiving thread before Send returns still finds it.
      int ack = CommonStatic.RandomNatural();
      lock (_pending)
      {
        _pending[ack] = reply;
      }
      command.Add(new XElement("ack", ack));
      _socket.Send(command);
    }

    internal void Receive(XElement message)
    {
      int ack;
      Action<XElement> reply;
      if (message.Name.LocalName != "ca" || !int.TryParse((string)message.Element("ack"), out ack))
      {
        return;
      }
      lock (_pending)
      {
        if (!_pending.TryGetValue(ack, out reply))
        {
          return;
        }
        // Removing the entry under the lock lets each handler run at most once, even if the same
        // ack arrives twice.
        _pending.Remove(ack);
      }
      // Post runs the handler later on the window thread and outside the lock, so a handler can
      // update controls and send new requests.
      _uicontext.Post(arg => reply(message), null);
    }

    internal static bool Ok(XElement reply)
    {
      // bool.Parse accepts "true" or "false" in any case, which is how XElement writes a Boolean
      // status; any other text throws FormatException.
      return bool.Parse(reply.Element("status").Value);
    }
  }
}
