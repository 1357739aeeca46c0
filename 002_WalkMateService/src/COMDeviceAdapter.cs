using System;
using System.Collections.Generic;
using System.IO.Ports;
using SolutionCommons;

namespace WalkMateService
{
    /// <summary>
    /// Драйвер жезла на последовательном порту; имя драйвера - имя порта.
    /// </summary>
    class COMDeviceAdapter : AdapterBase, IDeviceAdapter, IDisposable
    {
        private const Int32 ReplyTimeout = 300;    // Ожидание первого байта ответа, мс.
        private const Int32 ByteTimeout = 50;      // Пауза, после которой ответ считается полным, мс.
        private SerialPort _port;

        public String Name { get { return _port.PortName; } }

        internal COMDeviceAdapter(LogDelegate l, String port) : base(l)
        {
            _port = new SerialPort(port, 9600, Parity.None, 8, StopBits.One);
            _sd = Exchange;
        }

        protected internal override Boolean PortOpen { get { return _port.IsOpen; } }

        protected internal override void OpenPort()
        {
            _port.Open();
        }

        protected internal override void ClosePort()
        {
            try { if (_port.IsOpen) _port.Close(); }
            catch (Exception e) { Log("Ошибка закрытия порта.", e, false); }
        }

        private Byte[] Exchange(Byte[] data)
        {
            List<Byte> r = new List<Byte>();
            _port.DiscardInBuffer();
            _port.Write(data, 0, data.Length);
            try
            {
                _port.ReadTimeout = ReplyTimeout;
                r.Add((Byte)_port.ReadByte());
                _port.ReadTimeout = ByteTimeout;
                while (true) r.Add((Byte)_port.ReadByte());
            }
            catch (TimeoutException) { }
            return r.Count == 0 ? null : r.ToArray();
        }

        public void Dispose()
        {
            Active = false;
            _port.Dispose();
        }
    }
}
