/*
 * Talks to a wand over a serial port at 9600 baud, 8 data bits, no parity and one stop bit.
 * OpenPort opens the port or, when that throws IOException, the same path as two file streams,
 * then starts a thread that copies every byte read into a fresh blocking queue. Exchange empties
 * the queue, writes a frame and collects the reply from the queue by timing. ClosePort shuts the
 * streams, which ends the reader thread; OpenPort and ClosePort are driven by AdapterBase's
 * life-cycle thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;
using SolutionCommons;

namespace WalkMateService
{
    /// <summary>
    /// Драйвер жезла на последовательном порту; имя драйвера - имя порта. Принятые байты собирает
    /// отдельный поток, обмен ждёт ответа с тайм-аутом.
    /// </summary>
    class COMDeviceAdapter : AdapterBase, IDeviceAdapter, IDisposable
    {
        private const Int32 ReplyTimeout = 300;    // Ожидание первого байта ответа, мс.
        private const Int32 ByteTimeout = 50;      // Пауза, после которой ответ считается полным, мс.
        private SerialPort _port;
        private Stream _in, _out;
        private BlockingCollection<Byte> _received;

        public String Name { get { return _port.PortName; } }

        internal COMDeviceAdapter(LogDelegate l, String port) : base(l)
        {
            _port = new SerialPort(port, 9600, Parity.None, 8, StopBits.One);
            _sd = Exchange;
        }

        /// <summary>
        /// Open state follows _in rather than _port.IsOpen, because the file-stream fallback leaves
        /// the SerialPort itself closed.
        /// </summary>
        protected internal override Boolean PortOpen { get { return _in != null; } }

        protected internal override void OpenPort()
        {
            try
            {
                _port.Open();
                // Reads and writes share the serial port's base stream.
                _in = _out = _port.BaseStream;
            }
            catch (IOException)
            {
                // Линия без модемных сигналов (псевдотерминал, как у имитатора жезла) открывается
                // как файл; несуществующий порт не открывается и так.
                _in = new FileStream(Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
                _out = new FileStream(Name, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            }
            // Each open gets its own queue, and the reader thread is handed that queue together
            // with its stream, so a reader left over from an earlier open can complete only its
            // own queue, never the new one.
            _received = new BlockingCollection<Byte>();
            Thread t = new Thread(Receive);
            t.IsBackground = true;
            t.Start(Tuple.Create(_in, _received));
        }

        private static void Receive(Object o)
        {
            var p = (Tuple<Stream, BlockingCollection<Byte>>)o;
            Byte[] b = new Byte[256];
            try
            {
                Int32 r;
                // The loop ends when Read returns 0, or throws once the stream is closed;
                // CompleteAdding then lets Exchange see that the port is gone.
                while ((r = p.Item1.Read(b, 0, b.Length)) > 0)
                    for (Int32 i = 0; i < r; i++) p.Item2.Add(b[i]);
            }
            catch { }
            p.Item2.CompleteAdding();
        }

        protected internal override void ClosePort()
        {
            try
            {
                // Closing an open SerialPort also closes its base stream; only the file-stream
                // fallback needs explicit disposal.
                if (_port.IsOpen) _port.Close();
                else if (_in != null)
                {
                    _in.Dispose();
                    _out.Dispose();
                }
            }
            catch (Exception e) { Log("Ошибка закрытия порта.", e, false); }
            // Clearing _in makes PortOpen false, so the next life-cycle pass opens the port again.
            _in = _out = null;
        }

        private Byte[] Exchange(Byte[] data)
        {
            Byte b;
            List<Byte> r = new List<Byte>();
            // A finished reader means the stream is dead; the IOException lets the life-cycle loop
            // log it and close the port, then reopen it on a later pass.
            if (_received.IsAddingCompleted) throw new IOException("Порт закрыт.");
            // Drops bytes left from an earlier reply that came too late, so they are not taken as
            // part of this one.
            while (_received.TryTake(out b)) { }
            _out.Write(data, 0, data.Length);
            _out.Flush();
            // Waits up to 300 ms for the first byte, then keeps taking bytes until none comes for
            // 50 ms; bytes arriving 20 ms apart form one reply, and a 60 ms pause ends it.
            if (_received.TryTake(out b, ReplyTimeout))
                do r.Add(b); while (_received.TryTake(out b, ByteTimeout));
            // No byte within 300 ms gives null, which SendDelegate's callers read as no answer.
            return r.Count == 0 ? null : r.ToArray();
        }

        public void Dispose()
        {
            Active = false;
            _port.Dispose();
        }
    }
}
