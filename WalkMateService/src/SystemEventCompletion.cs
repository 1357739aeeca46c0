/*
 * Tracks one pending acknowledgement: its number, its UTC start time, a success flag and a wait
 * handle.
 */
using System;
using System.Threading;

namespace WalkMateService
{
	class SystemEventCompletion : IDisposable
	{
		internal AutoResetEvent _evt;
		internal int _ack;
		internal bool _ok;
		internal DateTime _started;

		internal SystemEventCompletion (int ack)
		{
			_evt = new AutoResetEvent (false);
			_ack = ack;
			_started = DateTime.UtcNow;
		}

		public void Dispose ()
		{
			// Signals before disposing, so that any thread waiting on _evt is released.
			_evt.Set ();
			_evt.Dispose ();
		}
	}
}
