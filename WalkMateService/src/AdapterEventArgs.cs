using System;

namespace WalkMateService
{
	/// <summary>
	/// Carries an adapter event type with its payload bytes; the array is kept as given, not
	/// copied.
	/// </summary>
	class AdapterEventArgs
	{
		AdapterEventType t;
		Byte[] d;

		internal AdapterEventType EventType { get { return t; } }
		internal Byte[] Data { get { return d; } }

		internal AdapterEventArgs (AdapterEventType type, Byte[] data)
		{
			t = type;
			d = data;
		}
	}
}
