/*
 * Pairs a system event type with the adapter it concerns, and renders both as an XML element for
 * clients, tagged with an acknowledgement number.
 */
using System.Xml.Linq;
using SolutionCommons;

namespace WalkMateService
{
	class SystemEventArgs
	{
		SystemEventType _eventtype;
		IDeviceAdapter _adapter;

		internal SystemEventType EventType { get { return _eventtype; } }
		internal IDeviceAdapter Adapter { get { return _adapter; } }

		internal SystemEventArgs (SystemEventType type, IDeviceAdapter adapter)
		{
			_eventtype = type;
			_adapter = adapter;
		}

		internal XElement ToClientXml (DatabaseEngine db, int ack)
		{
			// Adapter is read here, so it must not be null.
			var root = new XElement ("e",
				new XElement ("type", EventType),
				new XElement ("adapter", Adapter.Name),
				new XElement ("device", Adapter.DeviceTag),
				new XElement ("devnum", Adapter.DeviceNumber),
				new XElement ("ack", ack));
			// Only ReaderOnline adds more. If the adapter has a device number and the database
			// finds that device, its name is added; if a user is assigned to it, the user's names
			// are added too.
			switch (_eventtype)
			{
				case SystemEventType.ReaderOnline:
				if (Adapter.DeviceNumber != null)
				{
					var d = db.DeviceByNumber (Adapter.DeviceNumber.Value);
					if (d != null)
					{
						root.Add (new XElement ("devname", d.NAME));
						var u = db.UserForDevice (d.UUID);
						if (u != null)
							root.Add (new XElement ("user",
								new XElement ("firstname", u.FIRST_NAME),
								new XElement ("middlename", u.MIDDLE_NAME),
								new XElement ("lastname", u.LAST_NAME)));
					}
				}
				break;
			}
			return root;
		}
	}
}
