/*
 * Carries an adapter event type and its raw byte payload; both fields are set once by the
 * constructor and are only read afterwards.
 */
using System;

namespace WalkMateService
{
	class AdapterEventArgs
	{
		AdapterEventType _eventtype;
		Byte[] _data;

		internal AdapterEventType EventType { get { return _eventtype; } }
		internal Byte[] Data { get { return _data; } }

		internal AdapterEventArgs (AdapterEventType type, Byte[] data)
		{
			_eventtype = type;
			_data = data;
		}
	}
}
