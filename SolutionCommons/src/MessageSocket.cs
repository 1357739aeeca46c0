/*
 * Carries XML messages both ways over one SslStream. The constructor starts the receiving thread
 * at once, so messages can arrive before the caller has subscribed, and handlers always run on
 * that background thread. Send may be called from any thread. _sendlock keeps each length header
 * with its body and also guards Close. Close sets _closed before closing the stream, so when the
 * receiving thread then fails or reaches the end, it neither logs nor raises the final
 * notification.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace SolutionCommons
{
    public class MessageSocketEventArgs : EventArgs
    {
        public XElement Message { get; private set; }

        public MessageSocketEventArgs(XElement message)
        {
            Message = message;
        }
    }

    /// <summary>
    /// Канал XML-сообщений поверх защищённого потока: каждый элемент передаётся как длина в 4
    /// байтах (младший байт первым) и текст UTF-8. Приём идёт в отдельном потоке; когда канал
    /// закрыт другой стороной или разорван, OnMessage вызывается с null.
    /// </summary>
    public class MessageSocket : LoggedClass
    {
        /// <summary>
        /// At the end of the channel, handlers get a null args object rather than args with a null
        /// Message, so they test e == null.
        /// </summary>
        public delegate void MessageDelegate(object sender, MessageSocketEventArgs e);

        public event MessageDelegate OnMessage;

        private SslStream _channel;
        private Int32 _buffersize;
        private Object _sendlock = new Object();
        private Boolean _closed;
        private Thread _receivecycle;

        public IPAddress Origin { get; private set; }

        public MessageSocket(LogDelegate l, SslStream channel, IPAddress origin, Int32 buffersize) : base(l)
        {
            if (channel == null)
                throw new ArgumentNullException("channel");
            _channel = channel;
            _buffersize = buffersize;
            Origin = origin;
            // The thread starts inside the constructor, so any message that arrives before
            // OnMessage has subscribers is read and dropped.
            _receivecycle = new Thread(ReceiveCycle);
            _receivecycle.IsBackground = true;
            _receivecycle.Start();
        }

        /// <summary>
        /// Читает из потока одно сообщение; в конце потока возвращает null.
        /// </summary>
        public static XElement Receive(Stream s, Int32 buffersize = 1024)
        {
            Byte[] h = ReadBytes(s, 4, 4);
            if (h == null)
                return null;
            // The length comes in BitConverter byte order; on a little-endian machine the header
            // bytes 05 00 00 00 give 5. A negative length throws InvalidDataException, which ends
            // the receive loop.
            Byte[] b = ReadBytes(s, BitConverter.ToInt32(h, 0), buffersize);
            if (b == null)
                return null;
            // Malformed text throws here, and in ReceiveCycle that ends reception just as a broken
            // stream does.
            return XElement.Parse(Encoding.UTF8.GetString(b));
        }

        private static Byte[] ReadBytes(Stream s, Int32 count, Int32 buffersize)
        {
            if (count < 0)
                throw new InvalidDataException("Неверная длина сообщения.");
            Byte[] b = new Byte[count];
            Int32 o = 0;
            while (o < count)
            {
                // Read may return fewer bytes than asked, so the loop goes on until count is
                // reached. For example, 2500 bytes with buffersize 1024 take at least three reads
                // of up to 1024, 1024 and 452 bytes. A stream that ends mid-message gives null,
                // the same as a clean end.
                Int32 r = s.Read(b, o, Math.Min(count - o, buffersize));
                if (r <= 0)
                    return null;
                o += r;
            }
            return b;
        }

        private void ReceiveCycle()
        {
            try
            {
                XElement m;
                while ((m = Receive(_channel, _buffersize)) != null)
                {
                    // Copying the handler to a local keeps an unsubscribe between the check and
                    // the call from leaving a null delegate.
                    MessageDelegate h = OnMessage;
                    if (h != null)
                        h(this, new MessageSocketEventArgs(m));
                }
            }
            catch (Exception e)
            {
                // Once Close has run, the failed read on the closed stream is expected and is not
                // logged.
                if (!_closed)
                    Log("Ошибка приёма сообщения", e, false);
            }
            // Whether the loop ended normally or by exception, this notifies subscribers at most
            // once that the channel is gone.
            if (!_closed)
            {
                _closed = true;
                MessageDelegate h = OnMessage;
                if (h != null)
                    h(this, null);
            }
        }

        public void Send(XElement message)
        {
            Byte[] b = Encoding.UTF8.GetBytes(message.ToString(SaveOptions.DisableFormatting));
            lock (_sendlock)
            {
                // The header uses the same BitConverter order that Receive decodes, and the lock
                // keeps two threads' frames from interleaving.
                _channel.Write(BitConverter.GetBytes(b.Length), 0, 4);
                _channel.Write(b, 0, b.Length);
                _channel.Flush();
            }
        }

        public void Close()
        {
            _closed = true;
            try
            {
                // Taking the send lock means a frame being written is finished before the stream
                // closes.
                lock (_sendlock)
                    _channel.Close();
            }
            catch (Exception e)
            {
                Log("Ошибка закрытия канала", e, false);
            }
        }
    }
}
