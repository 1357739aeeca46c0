/*
 * Keeps a device port watched on a background thread. SetActive(true) starts a thread that, every
 * 500 ms until cancelled, opens the port through the derived class if it is closed, pings the
 * device and records whether it answered. Changes of that state are raised once each as Connect or
 * Disconnected through SetConnected, which both the thread and SetActive(false) call.
 * SetActive(false) expects an earlier SetActive(true), because it cancels and joins the thread
 * that call created before closing the port.
 */
using System;
using System.Threading;

namespace WalkMateService
{
    /// <summary>
    /// Жизненный цикл драйвера: поток, который открывает порт, опрашивает устройство и сообщает о
    /// его подключении и отключении.
    /// </summary>
    abstract partial class AdapterBase
    {
        protected internal abstract Boolean PortOpen { get; }
        protected internal abstract void OpenPort();
        protected internal abstract void ClosePort();

        protected internal void SetActive(Boolean value)
        {
            if (value)
            {
                _instance = new CancellationTokenSource();
                _lifecycle = new Thread(LifeCycle);
                _lifecycle.IsBackground = true;
                _lifecycle.Start(_instance.Token);
            }
            else
            {
                // Cancel also sets the token's wait handle, so the thread wakes from its 500 ms
                // wait at once; Join then makes sure the thread no longer uses the port before it
                // is closed below.
                _instance.Cancel();
                _lifecycle.Join();
                _instance.Dispose();
                // Устройство, оставшееся подключённым, получает своё событие отключения.
                SetConnected(false);
                ClosePort();
            }
        }

        private void LifeCycle(Object token)
        {
            CancellationToken t = (CancellationToken)token;
            while (!t.IsCancellationRequested)
            {
                // Left false when opening or pinging throws, so a port error is reported as a
                // disconnected device.
                Boolean connected = false;
                try
                {
                    if (!PortOpen)
                    {
                        OpenPort();
                        _logopenfail = true;
                    }
                    connected = Ping();
                }
                catch (Exception e)
                {
                    // Ошибка порта пишется в журнал один раз, до следующего удачного открытия.
                    if (_logopenfail) Log("Ошибка работы с портом.", e, false);
                    _logopenfail = false;
                    ClosePort();
                }
                SetConnected(connected);
                t.WaitHandle.WaitOne(500);
            }
        }

        private void SetConnected(Boolean connected)
        {
            lock (_connectedlock)
            {
                // Checking and setting under the lock lets only a real change raise an event, and
                // the event is raised after the lock is released; after a false result, pings
                // true, true raise a single Connect.
                if (_deviceconnected == connected) return;
                _deviceconnected = connected;
            }
            RaiseEvent((IDeviceAdapter)this, new AdapterEventArgs(connected ? AdapterEventType.Connect : AdapterEventType.Disconnected, null));
        }
    }
}
