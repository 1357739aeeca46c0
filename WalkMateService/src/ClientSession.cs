/*
 * Serves one client connection over an SSL stream. Messages from MessageSocket are queued by
 * MessageCallback, and a command thread runs them one at a time through ProcessCommand, which
 * answers each with a "ca" element that carries the request's ack. A second thread drains the
 * event queue fed by QueueEvent and sends each event to the client. It then blocks until the
 * client confirms the event with an "ea" message, or until a third thread releases it after one
 * minute. The three threads share the _active flag, both queues and the list of pending
 * completions, and each collection is guarded by locking on itself. Device commands act on the
 * adapter the client picked with "portselect", and Terminate stops the loops, wakes pending waits,
 * logs the logoff and closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SolutionCommons;
using System.Xml.Linq;
using System.Globalization;
using System.Net.Sockets;

namespace WalkMateService
{
    /// <summary>
    /// Per-connection session. It logs through the delegate passed to its base class and reaches
    /// the database, the adapters and the port registry through fields of the owning WMService.
    /// </summary>
    class ClientSession : LoggedClass
    {
        /// <summary>
        /// _active keeps the three worker loops running and is the first thing Terminate clears.
        /// _terminated is set only after Terminate has finished every step, so later calls do
        /// nothing.
        /// </summary>
        bool _active, _terminated;
        /// <summary>
        /// Account the session was opened for. Its admin flag decides whether the admin-only
        /// commands in ProcessCommand run, and it sets the level of the logon and logoff events.
        /// </summary>
        DatabaseEngine.WalkMateDataContext.USERS_record _user;

        /// <summary>
        /// There is one thread each for running commands, delivering events and releasing stale
        /// event waits. All three loop while _active is true and poll every 100 ms.
        /// </summary>
        Thread _commandcycle, _eventcycle, _garbagecycle;
        /// <summary>
        /// MessageCallback fills this queue and CommandCycle drains it, so commands from this
        /// client run one at a time in the order they arrived.
        /// </summary>
        Queue<XElement> _commandqueue = new Queue<XElement>();
        /// <summary>
        /// QueueEvent fills this queue and EventCycle drains it. Terminate drops any events not yet
        /// sent.
        /// </summary>
        Queue<SystemEventArgs> _eventqueue = new Queue<SystemEventArgs>();
        /// <summary>
        /// Events already sent that still wait for the client's "ea" confirmation. SendEvent adds
        /// and removes entries, while the "ea" handler, GarbageCycle and Terminate wake them. Every
        /// access locks on the list itself.
        /// </summary>
        List<SystemEventCompletion> _eventcompletes = new List<SystemEventCompletion>();
        MessageSocket _socket;

        WMService _service;
        /// <summary>
        /// Name of the adapter chosen with "portselect", or null while none is chosen. SendEvent
        /// resets it to null when a device on that port is plugged or unplugged, so the client must
        /// select the port again.
        /// </summary>
        string _useport = null;
        /// <summary>
        /// Integer parsed from the ack element given to the constructor. The client must echo it
        /// back in its "connect" reply, or the session is terminated.
        /// </summary>
        int _connectwait = -1;

        internal bool Active { get { return _active; } }
        internal Guid UserUUID { get { return _user.UUID; } }
        internal string UserLogin { get { return _user.LOGIN; } }
        internal bool IsAdmin { get { return _user.IS_ADMIN; } }
        /// <summary>
        /// Null while no port is selected.
        /// </summary>
        internal string SelectedPort { get { return _useport; } }

        #region ClientSession
        /// <summary>
        /// Конструктор по умолчанию.
        /// </summary>
        /// <param name="user">Учётная запись сотрудника клиента.</param>
        /// <param name="channel">Защищённый канал клиентских сообщений.</param>
        /// <param name="origin">Источник подключения клиента.</param>
        /// <param name="s">Заголовок службы.</param>
        /// <param name="ack">Подтверждение подключения.</param>
        /// <param name="l">Функция отображения сообщений журнала событий.</param>
        internal ClientSession(
            DatabaseEngine.WalkMateDataContext.USERS_record user, SslStream channel,
            IPAddress origin, WMService s, XElement ack, LogDelegate l) : base(l)
        {
            #region Проверка параметров
            // The account and the channel are both used right away, for the identity properties
            // and for the socket, so the session refuses to start without either.
            if (user == null)
                throw new ArgumentNullException("Не найден сотрудник.");
            if (channel == null)
                throw new ArgumentNullException("Не найден канал связи.");
            #endregion

            _user = user;
            _service = s;

            // The threads are created here but started only after _active is set, because each
            // loop exits at once while _active is false.
            _garbagecycle = new Thread(GarbageCycle);
            _commandcycle = new Thread(CommandCycle);
            _eventcycle = new Thread(EventCycle);

            // The ack element's text must be an integer. Otherwise int.Parse throws a
            // FormatException and the session is not created.
            _connectwait = int.Parse(ack.Value);
            _socket = new MessageSocket(l, channel, origin, 1024);
            // Every message received on the socket goes through MessageCallback, which only queues
            // it for the command thread.
            _socket.OnMessage += new MessageSocket.MessageDelegate(MessageCallback);

            // Must be true before the threads start, or their loops would end immediately.
            _active = true;
            _garbagecycle.Start();
            _commandcycle.Start();
            _eventcycle.Start();
            // Greets the client with success, its admin flag and the same ack element. The client
            // is expected to answer with a "connect" message holding status true and that ack
            // value, which ProcessCommand checks.
            _socket.Send(new XElement("connect",
                new XElement("status", true), new XElement("admin", _user.IS_ADMIN),
                ack));
            // The logon is recorded with the client's address as text. Admin logons get Warning
            // level and all others get Informational.
            _service._db.PutEvent(DateTime.UtcNow, (int)SystemEventType.ClientLogon,
                (IsAdmin) ? ((int)SystemEventLevel.Warning) : ((int)SystemEventLevel.Informational),
                null, null, UserUUID, origin.ToString());
        }
        #endregion

        #region MessageCallback
        /// <summary>
        /// Функция обработки команд клиента.
        /// </summary>
        /// <param name="sender">Объект обработки.</param>
        /// <param name="e">Аргументы сообщения.</param>
        private void MessageCallback(object sender, MessageSocketEventArgs e)
        {
            try
            {
                // A null argument ends the session through Terminate. Any other message is only
                // queued here and runs later on the command thread, so this callback does no
                // command work itself.
                if (e != null)
                    lock (_commandqueue)
                        _commandqueue.Enqueue(e.Message);
                else
                    Terminate();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown to the socket.
                Log("Ошибка приёма сообщения", ex, false);
            }
        }
        #endregion

        #region CommandCycle
        /// <summary>
        /// Поток выполнения команд.
        /// </summary>
        private void CommandCycle()
        {
            XElement cmd;

            // Runs until Terminate clears _active. A command already running is allowed to finish
            // first.
            while (_active)
            {
                try
                {
                    // When the queue is empty, the thread sleeps 100 ms before checking again.
                    if (_commandqueue.Count > 0)
                    {
                        lock (_commandqueue)
                            cmd = _commandqueue.Dequeue();

                        // Runs outside the lock, so MessageCallback can keep queuing while a long
                        // command, such as a devassign wait, is in progress.
                        ProcessCommand(cmd);
                    }
                    else
                        Thread.Sleep(100);
                }
                catch (Exception e)
                {
                    // The error is logged and the loop continues, so one failing command does not
                    // stop the session.
                    Log("Ошибка обработки команды", e, false);
                }
            }
        } 
        #endregion

        #region EventCycle
        /// <summary>
        /// Поток отправки событий.
        /// </summary>
        private void EventCycle()
        {
            SystemEventArgs evt;

            while (_active)
            {
                try
                {
                    // When the queue is empty, the thread sleeps 100 ms before checking again.
                    if (_eventqueue.Count > 0)
                    {
                        lock (_eventqueue)
                            evt = _eventqueue.Dequeue();

                        // SendEvent blocks until the client confirms, the one-minute limit passes
                        // or Terminate runs. So at most one event is outstanding per session, and
                        // later events wait in the queue in FIFO order.
                        SendEvent(evt);
                    }
                    else
                        Thread.Sleep(100);
                }
                catch (Exception e)
                {
                    // The error is logged and the loop continues with the next event.
                    Log("Ошибка отправки события", e, false);
                }
            }
        } 
        #endregion

        #region GarbageCycle
        /// <summary>
        /// Поток разблокировки событий, протухших на отправке.
        /// </summary>
        private void GarbageCycle()
        {
            // Polls every 100 ms while the session is active. Exceptions are swallowed so the loop
            // keeps running.
            while (_active)
            {
                try
                {
                    lock (_eventcompletes)
                    {
                        // Completions older than one minute are woken with _ok still false, which
                        // makes SendEvent raise a timeout. Example: an event sent at time t and
                        // never confirmed is released on the first pass after t plus 60 seconds,
                        // so within roughly 60.1 seconds.
                        foreach (SystemEventCompletion sec in _eventcompletes.Where(
                            item => (DateTime.UtcNow - item._started).TotalMinutes > 1d))
                            sec._evt.Set();

                        // The same age test removes those entries so each is signalled only once.
                        // The later Remove in SendEvent then finds nothing, which List.Remove
                        // allows without error.
                        _eventcompletes.RemoveAll(
                            item => (DateTime.UtcNow - item._started).TotalMinutes > 1d);
                    }

                    Thread.Sleep(100);
                }
                catch 
                {
                }
            }
        } 
        #endregion

        #region SendEvent
        /// <summary>
        /// Delivers one event and waits for its confirmation. A new completion with a random ack
        /// number is registered before sending, so a fast "ea" reply already finds it in the list.
        /// The wait ends through the "ea" handler (_ok true), or through GarbageCycle or Terminate
        /// (_ok false). Any failure, the timeout included, removes and disposes the completion and
        /// is logged rather than rethrown.
        /// </summary>
        private void SendEvent(SystemEventArgs evt)
        {
            SystemEventCompletion sc = null;
            
            try
            {
                switch (evt.EventType)
                {
                    // Plugging or unplugging a device on the selected port drops the selection, so
                    // device commands fail until the client picks a port again. The event is still
                    // sent.
                    case SystemEventType.DevicePlugged: case SystemEventType.DeviceUnplugged:
                        if (evt.Adapter.Name == _useport)
                            _useport = null;
                        break;
                    default:
                        break;
                }

                // Only _ack is compared with the number in the client's "ea" reply.
                sc = new SystemEventCompletion(CommonStatic.RandomNatural());
                sc._ack = CommonStatic.RandomNatural();
                
                lock (_eventcompletes)
                    _eventcompletes.Add(sc);

                // The event is rendered with the database and carries _ack, which the client must
                // send back in an "ea" message.
                _socket.Send(evt.ToClientXml(_service._db, sc._ack));
                
                // This wait has no timeout of its own. The one-minute limit comes from
                // GarbageCycle.
                sc._evt.WaitOne();

                lock (_eventcompletes)
                    _eventcompletes.Remove(sc);

                // Only the "ea" handler sets _ok, so a wake-up from GarbageCycle or Terminate ends
                // here as a TimeoutException.
                if (!sc._ok)
                    throw new TimeoutException(
                        "Таймаут подтверждения события клиентом.");

                sc.Dispose();
            }
            catch (Exception e)
            {
                // sc is still null when the failure comes before the completion is created, as in
                // the port check.
                if (sc != null)
                {
                    lock (_eventcompletes)
                        _eventcompletes.Remove(sc);
                    sc.Dispose();
                }

                Log(string.Format("Ошибка отправки события клиенту {0}", _user.LOGIN), e, false);
            }
        } 
        #endregion

        #region ProcessCommand

        /// <summary>
        /// Runs one client command, chosen by the root element's local name. When a reply was
        /// built, it goes back as a "ca" element with the request's ack element appended, so the
        /// client can pair it with the request. Nearly every branch catches its own errors and
        /// answers status false with the exception message. Commands not matched in the first
        /// switch run only for admin accounts.
        /// </summary>
        private void ProcessCommand(XElement com)
        {
            XElement send = null;
            // Adapter for the selected port. It is null when no port is chosen or when the name
            // does not match exactly one adapter. Branches that use it then fail with a
            // NullReferenceException inside their own try and answer status false.
            IDeviceAdapter inuse = null;

            try
            {
                try
                {
                    // Single throws when no adapter, or more than one, has the name. That
                    // exception is swallowed and leaves inuse null.
                    if (_useport != null)
                        inuse = _service._adapters.Single(item =>
                            item.Name == _useport);
                }
                catch { }

                switch (com.Name.LocalName)
                {
                    // Reply to the greeting the constructor sent. The session continues only if
                    // status parses as true and ack equals _connectwait written as decimal text. A
                    // missing element throws, and the outer catch only logs it. No reply is sent.
                    case "connect":
                        if (!(
                            bool.Parse(com.Element("status").Value) &&
                            com.Element("ack").Value == _connectwait.ToString()))
                            Terminate();
                        break;
                    // Event confirmation, whose content is the ack number SendEvent attached. The
                    // matching completion is marked OK and woken while the list is locked. If
                    // there is no matching entry, for example after the timeout removed it, Single
                    // throws and the error is only logged. No reply is sent.
                    case "ea":
                        try
                        {
                            lock (_eventcompletes)
                            {
                                SystemEventCompletion completion = _eventcompletes.Single(item =>
                                    item._ack == int.Parse(com.Value));
                                completion._ok = true;
                                completion._evt.Set();
                            }
                        }
                        catch (Exception e)
                        {
                            Log("Нет события для подтверждения", e, false);
                        }
                        break;
                    // Selects the adapter for later device commands if the port registry reports
                    // the name as free. Single requires exactly one adapter with that name, so an
                    // unknown name answers status false and keeps the previous selection.
                    case "portselect":
                        try
                        {
                            if (_service._se.PortIsFree(com.Element("port").Value))
                            {
                                _useport = _service._adapters.Single(item =>
                                    item.Name == com.Element("port").Value).Name;
                                send = new XElement("ca", new XElement("status", true));
                            }
                            else
                                send = new XElement("ca", 
                                    new XElement("status", false), new XElement("exception", "Порт занят."));
                        }
                        catch (Exception e)
                        {
                            Log("Ошибка выбора порта", e, false);
                            send = new XElement("ca",
                                new XElement("status", false), new XElement("exception", e.Message));
                        }                        
                        break;
                    // Reads number, capacity, event marker, clock and init time from the selected
                    // device. size is the number of event slots, and events is the number of slots
                    // before the marker. The battery state comes from the entry just before the
                    // marker.
                    case "devinfo":
                        try
                        {
                            int numb = inuse.ReadDeviceNumber();
                            int size = inuse.ReadI2CMemorySize() / AdapterBase.DeviceEventSize;

                            EventMarker em = inuse.ReadEventMarker();
                            DeviceClockState dc = inuse.ReadClockState();
                            DateTime init = inuse.ReadInitDateTime();
                            DeviceBatteryState bt = DeviceBatteryState.Unknown;
                            int events = em.Address / AdapterBase.DeviceEventSize;
                            // On overflow with the marker at 0, the last written entry is the
                            // final slot. Example with a slot size of 8 and 32 slots: marker 40
                            // reads the slot at 32, and marker 0 after overflow reads the slot at
                            // 248. With no overflow and the marker at 0, nothing has been written
                            // yet and the state stays Unknown.
                            if (em.Overflow)
                                bt = inuse.ReadBatteryState(
                                    (em.Address == 0) ? ((ushort)((size - 1) * AdapterBase.DeviceEventSize)) : ((ushort)(em.Address - AdapterBase.DeviceEventSize)),
                                    dc.MaskFlag);
                            else if (em.Address != 0)
                                bt = inuse.ReadBatteryState(
                                    (ushort)(em.Address - AdapterBase.DeviceEventSize), dc.MaskFlag);

                            DatabaseEngine.WalkMateDataContext.USERS_record user = null;
                            // The device tag is cast to the registered device's Guid. When the tag
                            // is set, the owning user is looked up and sent; otherwise an empty
                            // user element is sent.
                            if (inuse.DeviceTag != null)
                                user = _service._db.UserForDevice((Guid)inuse.DeviceTag);

                            send = new XElement("ca", 
                                new XElement("status", true),
                                new XElement("devinfo",
                                    new XElement("number", numb),
                                    new XElement("size", size),
                                    new XElement("events", events),
                                    new XElement("overflow", em.Overflow),
                                    new XElement("clock", dc.ClockValue),
                                    new XElement("init", init),
                                    new XElement("battery", bt),
                                    new XElement("devtag", inuse.DeviceTag),
                                    (user == null)
                                        ? (new XElement("user"))
                                        : (new XElement("user",
                                            new XElement("uuid", user.UUID),
                                            new XElement("firstname", user.FIRST_NAME),
                                            new XElement("middlename", user.MIDDLE_NAME),
                                            new XElement("lastname", user.LAST_NAME)))));
                        }
                        catch (Exception e)
                        {
                            Log("Ошибка чтения информации об устройстве", e, false);
                            send = new XElement("ca", 
                                new XElement("status", false),
                                new XElement("exception", e.Message));
                        }
                        break;
                    // Lists every device record from the database, one "device" child per record,
                    // in the order GetDevices returns them.
                    case "getdevs":
                        try
                        {
                            send = new XElement("ca", new XElement("status", true));
                            foreach (DatabaseEngine.WalkMateDataContext.DEVICES_record device in _service._db.GetDevices())
                                send.Add(new XElement("device",
                                    new XElement("uuid", device.UUID),
                                    new XElement("user_uuid", device.USER_UUID),
                                    new XElement("number", device.NUMBER),
                                    new XElement("name", device.NAME),
                                    new XElement("last_init", device.LAST_INIT)));
                        }
                        catch (Exception e)
                        {
                            Log("Ошибка получения таблицы устройств", e, false);
                            send = new XElement("ca",
                                new XElement("status", false),
                                new XElement("exception", e.Message));
                        }
                        break;
                    // Lists every user. The password element is always sent empty, because null
                    // content produces an empty element.
                    case "getusers":
                        try
                        {
                            send = new XElement("ca", new XElement("status", true));
                            foreach (DatabaseEngine.WalkMateDataContext.USERS_record user in _service._db.GetUsers())
                                send.Add(new XElement("user",
                                    new XElement("uuid", user.UUID),
                                    new XElement("firstname", user.FIRST_NAME),
                                    new XElement("middlename", user.MIDDLE_NAME),
                                    new XElement("lastname", user.LAST_NAME),
                                    new XElement("is_admin", user.IS_ADMIN),
                                    new XElement("login", user.LOGIN),
                                    new XElement("password", null)));
                        }
                        catch (Exception e)
                        {
                            Log("Ошибка получения таблицы сотрудников", e, false);
                            send = new XElement("ca",
                                new XElement("status", false),
                                new XElement("exception", e.Message));
                        }
                        break;
                    case "devassign":
                        try
                        {
                            // When a device is connected on the selected port but not yet
                            // processed, this waits in 100 ms steps until it is processed or
                            // disconnected. Every later command of this session waits meanwhile.
                            if (inuse != null)
                                while (inuse.DeviceConnected && !inuse.DeviceProcessed)
                                    Thread.Sleep(100);

                            // An unknown user gets ArgumentNullException's default message. A
                            // password that differs from the stored one gets
                            // UnauthorizedAccessException's default message.
                            DatabaseEngine.WalkMateDataContext.USERS_record u =
                                _service._db.UserByUUID(Guid.Parse(com.Element("user").Value));

                            if (u != null)
                            {
                                if (u.PASSWORD == com.Element("password").Value)
                                {
                                    // The device and user Guids are parsed again here. A malformed
                                    // device Guid therefore throws after the password check and
                                    // answers status false.
                                    _service._db.AssignDevice(
                                        Guid.Parse(com.Element("device").Value),
                                        Guid.Parse(com.Element("user").Value));
                                    _service._db.PutEvent(DateTime.UtcNow, (int)SystemEventType.DevicesReassigned,
                                        (int)SystemEventLevel.Informational, null, Guid.Parse(com.Element("device").Value),
                                        Guid.Parse(com.Element("user").Value), null);

                                    send = new XElement("ca", new XElement("status", true));
                                }
                                else
                                    send = new XElement("ca",
                                        new XElement("status", false),
                                        new XElement("exception", new UnauthorizedAccessException().Message));
                            }
                            else
                                send = new XElement("ca",
                                    new XElement("status", false),
                                    new XElement("exception", new ArgumentNullException().Message));
                        }
                        catch (Exception e)
                        {
                            send = new XElement("ca",
                                new XElement("status", false),
                                new XElement("exception", e.Message));
                        }
                        break;
                    // from and till are parsed with the invariant culture and RoundtripKind, so
                    // ISO 8601 text keeps its UTC or local kind. In the reply, the log element
                    // comes before status.
                    case "getevents":
                        try
                        {
                            XElement log = _service._db.GetSystemEvents(
                                DateTime.Parse(com.Element("from").Value, CultureInfo.InvariantCulture,
                                    DateTimeStyles.RoundtripKind),
                                DateTime.Parse(com.Element("till").Value, CultureInfo.InvariantCulture,
                                    DateTimeStyles.RoundtripKind));

                            send = new XElement("ca", log, new XElement("status", true));
                        }
                        catch (Exception e)
                        {
                            send = new XElement("ca",
                                new XElement("status", false), new XElement("exception", e.Message));
                        }
                        break;
                    // Same as getevents, but filtered by the uuid child of the device element.
                    case "getdevevts":
                        try
                        {
                            XElement log = _service._db.GetDeviceEvents(
                                    Guid.Parse(com.Element("device").Element("uuid").Value),
                                    DateTime.Parse(com.Element("from").Value, CultureInfo.InvariantCulture,
                                        DateTimeStyles.RoundtripKind),
                                    DateTime.Parse(com.Element("till").Value, CultureInfo.InvariantCulture,
                                        DateTimeStyles.RoundtripKind));

                            send = new XElement("ca", log, new XElement("status", true));
                        }
                        catch (Exception e)
                        {
                            send = new XElement("ca",
                                new XElement("status", false), new XElement("exception", e.Message));
                        }
                        break;
                    // Same as getevents, but filtered by the uuid child of the user element.
                    case "getusrevts":
                        try
                        {
                            XElement log = _service._db.GetUserEvents(
                                    Guid.Parse(com.Element("user").Element("uuid").Value),
                                    DateTime.Parse(com.Element("from").Value, CultureInfo.InvariantCulture,
                                        DateTimeStyles.RoundtripKind),
                                    DateTime.Parse(com.Element("till").Value, CultureInfo.InvariantCulture,
                                        DateTimeStyles.RoundtripKind));

                            send = new XElement("ca", log, new XElement("status", true));
                        }
                        catch (Exception e)
                        {
                            send = new XElement("ca",
                                new XElement("status", false), new XElement("exception", e.Message));
                        }
                        break;
                    // Returns the routes with checkpoints as one element produced by the database.
                    case "getcheckroutes":
                        try
                        {
                            XElement rts = _service._db.GetCheckpointedRoutes();

                            send = new XElement("ca", rts, new XElement("status", true));
                        }
                        catch (Exception e)
                        {
                            Log("Ошибка получения таблицы маршрутов с контрольными точками", e, false);
                            send = new XElement("ca",
                                new XElement("status", false), new XElement("exception", e.Message));
                        }
                        break;
                    // Same as getevents, but filtered by the uuid child of the route element.
                    case "getrouteevts":
                        try
                        {
                            XElement log = _service._db.GetRouteEvents(
                                    Guid.Parse(com.Element("route").Element("uuid").Value),
                                    DateTime.Parse(com.Element("from").Value, CultureInfo.InvariantCulture,
                                        DateTimeStyles.RoundtripKind),
                                    DateTime.Parse(com.Element("till").Value, CultureInfo.InvariantCulture,
                                        DateTimeStyles.RoundtripKind));

                            send = new XElement("ca", log, new XElement("status", true));
                        }
                        catch (Exception e)
                        {
                            send = new XElement("ca",
                                new XElement("status", false), new XElement("exception", e.Message));
                        }
                        break;
                    // The acknowledgement is sent directly, and the finally block terminates the
                    // session even if that send throws. send stays null, so nothing more is sent.
                    case "disconnect":
                        try
                        {
                            _socket.Send(new XElement("ca", com.Element("ack")));

                            break;
                        }
                        finally
                        {
                            Terminate();
                        }
                    // Every other command needs an admin account. For everyone else, the reply is
                    // a bare status false.
                    default:
                        if (_user.IS_ADMIN)
                            switch (com.Name.LocalName)
                            {
                                case "init":
                                    try
                                    {
                                        // PerformInit builds the whole reply, so the send passed
                                        // in is replaced.
                                        send = PerformInit(send);
                                    }
                                    catch (Exception e)
                                    {
                                        Log("Ошибка инициализации устройства", e, false);
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                // Marks the device on the selected port as processed and
                                // propagates a DeviceProcessed event. Single throws when no
                                // adapter matches, and the reply is then status false.
                                case "processed":
                                    try
                                    {
                                        IDeviceAdapter selected = _service._adapters.Single(
                                            item => item.Name == _useport);

                                        selected.DeviceProcessed = true;
                                        send = new XElement("ca", new XElement("status", true));
                                        _service._se.PropagateEvent(
                                            new SystemEventArgs(SystemEventType.DeviceProcessed, selected));
                                    }
                                    catch (Exception e)
                                    {
                                        Log("Ошибка установки флага обработки", e, false);
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                // Asks the service to start searching for devices and answers at
                                // once.
                                case "search":
                                    try
                                    {
                                        _service.StartSearch();
                                        send = new XElement("ca", new XElement("status", true));
                                    }
                                    catch (Exception e)
                                    {
                                        Log("Ошибка включения поиска устройств", e, false);
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                // Adds a device record from number and name, tags the selected
                                // adapter with the returned Guid and replies with it. The
                                // registration is logged and then propagated as a
                                // DeviceInitialized event for the adapter.
                                case "devreg":
                                    try
                                    {
                                        IDeviceAdapter selected = _service._adapters.Single(
                                            item => item.Name == _useport);

                                        Guid reg = _service._db.AddDevice(
                                            int.Parse(com.Element("number").Value), com.Element("name").Value);

                                        inuse.DeviceProcessed = true;
                                        selected.DeviceTag = reg;

                                        send = new XElement("ca", new XElement("status", true));
                                        send.Add(new XElement("uuid", reg));

                                        _service._db.PutEvent(DateTime.UtcNow,
                                            (int)SystemEventType.DeviceRegistered,
                                            (int)SystemEventLevel.Informational,
                                            null, reg, _user.UUID, selected.Name);
                                        _service._se.PropagateEvent(
                                            new SystemEventArgs(SystemEventType.DeviceInitialized, selected));
                                    }
                                    catch (Exception e)
                                    {
                                        Log("Ошибка регистрации устройства", e, false);
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                // Compares the init time stored on the device with the one the
                                // database holds for the device of the same number. A failed
                                // device read leaves devinit empty, and an unknown number leaves
                                // dbinit empty. A failure reading the number answers status false.
                                case "getinit":
                                    try
                                    {
                                        DateTime? di = null;
                                        DateTime? dd = null;

                                        try
                                        {
                                            di = inuse.ReadInitDateTime();
                                        }
                                        catch { }
                                        
                                        DatabaseEngine.WalkMateDataContext.DEVICES_record dev =
                                            _service._db.DeviceByNumber(inuse.ReadDeviceNumber());

                                        if (dev != null)
                                            dd = _service._db.GetDeviceInitTime(dev.UUID);

                                        send = new XElement("ca", new XElement("status", true));
                                        send.Add(new XElement("devinit", di));
                                        send.Add(new XElement("dbinit", dd));
                                    }
                                    catch (Exception e)
                                    {
                                        Log("Ошибка получения состояния инициализации устройства", e, false);
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                case "devnum":
                                    try
                                    {
                                        byte prev = (byte)inuse.DeviceNumber;
                                        // next must fit a byte, 0 to 255, or byte.Parse throws an
                                        // OverflowException and the reply is status false.
                                        byte next = byte.Parse(com.Element("number").Value);

                                        // The number is written to the device first. The service,
                                        // the adapter, the database record and the event log are
                                        // updated only after the write succeeds. Example: changing
                                        // 5 to 7 logs "<adapter name>, 5 -> 7".
                                        if (inuse.WriteDeviceNumber(next))
                                        {
                                            _service.DevNumChange(prev, next);
                                            inuse.DeviceNumber = next;

                                            if (inuse.DeviceTag != null)
                                                _service._db.PutDeviceNumber((Guid)inuse.DeviceTag, next);

                                            _service._db.PutEvent(DateTime.UtcNow,
                                                (int)SystemEventType.DeviceNumberChanged,
                                                (int)SystemEventLevel.Informational,
                                                null, inuse.DeviceTag, _user.UUID,
                                                string.Format("{0}, {1} -> {2}", inuse.Name,
                                                prev, next));

                                            inuse.DeviceProcessed = true;
                                            send = new XElement("ca", new XElement("status", true));
                                        }
                                        else
                                            send = new XElement("ca",
                                                new XElement("status", false), new XElement("exception", "Ошибка записи номера"));
                                    }
                                    catch (Exception e)
                                    {
                                        Log("Ошибка записи номера устройства", e, false);
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                case "routeread":
                                    try
                                    {
                                        EventMarker em = inuse.ReadEventMarker();

                                        // The passes are read only while memory has not
                                        // overflowed. After an overflow, the reply is status
                                        // false.
                                        if (!em.Overflow)
                                        {
                                            DeviceEventEntry[] pts = inuse.ReadEvents();
                                            send = new XElement("ca", new XElement("status", true));

                                            // Each pass gets its index in the read array as its
                                            // order, along with the time and the key number of the
                                            // point.
                                            for (int i = 0; i < pts.Count(); i++)
                                                send.Add(new XElement("pass",
                                                    new XElement("order", i),
                                                    new XElement("time", pts[i].DateTime),
                                                    new XElement("point", pts[i].KeyNumber)));
                                        }
                                        else
                                            send = new XElement("ca",
                                                new XElement("status", false), new XElement("exception", "Память жезла переполнена"));
                                    }
                                    catch (Exception e)
                                    {
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                case "routeadd":
                                    try
                                    {
                                        // The route is stored and its import logged before the
                                        // device is initialised. The reply is status true only if
                                        // every step succeeds.
                                        _service._db.AddRoute(com.Element("route"));

                                        _service._db.PutEvent(DateTime.UtcNow, (int)SystemEventType.RouteImported,
                                            (int)SystemEventLevel.Informational, null, inuse.DeviceTag, _user.UUID,
                                            com.Element("route").Element("name").Value);

                                        DateTime init = inuse.InitDevice();

                                        // The new init time is stored only for a tagged device,
                                        // but the DeviceInitialized event is logged in both cases.
                                        if (inuse.DeviceTag != null)
                                            _service._db.PutDeviceInitTime((Guid)inuse.DeviceTag, init);
                                        _service._db.PutEvent(DateTime.UtcNow, (int)SystemEventType.DeviceInitialized,
                                            (int)SystemEventLevel.Informational, null, inuse.DeviceTag, _user.UUID,
                                            string.Empty);

                                        inuse.DeviceProcessed = true;
                                        send = new XElement("ca", new XElement("status", true));
                                    }
                                    catch (Exception e)
                                    {
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                case "sectorup":
                                    try
                                    {
                                        // The whole command element is handed to the database.
                                        _service._db.UploadSector(com);
                                        send = new XElement("ca", new XElement("status", true));
                                    }
                                    catch (Exception e)
                                    {
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                case "sectordel":
                                    try
                                    {
                                        // The sector element's text must parse as a Guid, or the
                                        // reply is status false.
                                        _service._db.DeleteSector(Guid.Parse(com.Element("sector").Value));
                                        send = new XElement("ca", new XElement("status", true));
                                    }
                                    catch (Exception e)
                                    {
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                case "getmap":
                                    try
                                    {
                                        send = new XElement("ca", new XElement("status", true));
                                        // The map data returned by the database is appended after
                                        // status.
                                        send.Add(_service._db.GetRouteMapData());
                                    }
                                    catch (Exception e)
                                    {
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                case "routeup":
                                    try
                                    {
                                        // The whole command element is handed to the database.
                                        _service._db.UploadRoute(com);
                                        send = new XElement("ca", new XElement("status", true));
                                    }
                                    catch (Exception e)
                                    {
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                case "routedel":
                                    try
                                    {
                                        // The route element's text must parse as a Guid, or the
                                        // reply is status false.
                                        _service._db.DeleteRoute(Guid.Parse(com.Element("route").Value));
                                        send = new XElement("ca", new XElement("status", true));
                                    }
                                    catch (Exception e)
                                    {
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                case "userup":
                                    try
                                    {
                                        // Only the user child element is passed to the database.
                                        _service._db.UploadUser(com.Element("user"));
                                        send = new XElement("ca", new XElement("status", true));
                                    }
                                    catch (Exception e)
                                    {
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                case "userdel":
                                    try
                                    {
                                        // The user element's text must parse as a Guid, or the
                                        // reply is status false.
                                        _service._db.DeleteUser(Guid.Parse(com.Element("user").Value));
                                        send = new XElement("ca", new XElement("status", true));
                                    }
                                    catch (Exception e)
                                    {
                                        send = new XElement("ca",
                                            new XElement("status", false), new XElement("exception", e.Message));
                                    }
                                    break;
                                default:
                                    // Unknown admin command.
                                    send = new XElement("ca", new XElement("status", false));
                                    break;
                            }
                        else
                            send = new XElement("ca", new XElement("status", false));

                        break;
                }

                // connect, ea and disconnect leave send null, so no reply is sent for them here.
                if (send != null)
                {
                    // Copies the request's ack into the reply. When the request has no ack,
                    // Element returns null and Add ignores it.
                    send.Add(com.Element("ack"));
                    _socket.Send(send);
                }
            }
            catch (Exception e)
            {
                // Failures outside the branch handlers, such as a missing element in "connect",
                // are only logged, and no reply goes out.
                Log("Ошибка выполнения команды", e, false);
            }
        } 
        #endregion

        #region PerformInit
        /// <summary>
        /// Initialises the device on the selected port and records the init time it returns. A
        /// tagged device gets the time stored against its Guid plus an Informational event. An
        /// untagged one has its number read and gets a Notice-level event naming the port and the
        /// number. Single throws when no adapter has the selected name, and the caller turns that
        /// into status false.
        /// </summary>
        private XElement PerformInit(XElement send)
        {
            IDeviceAdapter adapter = _service._adapters.Single(item => 
                item.Name == _useport);
            
            DateTime init = adapter.InitDevice();

            if (adapter.DeviceTag != null)
            {
                _service._db.PutDeviceInitTime((Guid)adapter.DeviceTag, init);
                _service._db.PutEvent(DateTime.UtcNow, 
                    (int)SystemEventType.DeviceInitialized,
                    (int)SystemEventLevel.Informational,
                    null, adapter.DeviceTag, UserUUID, adapter.Name);
            }
            else
            {
                int number = adapter.ReadDeviceNumber();
                _service._db.PutEvent(DateTime.UtcNow, 
                    (int)SystemEventType.DeviceInitialized,
                    (int)SystemEventLevel.Notice,
                    null, null, UserUUID,
                    string.Format("{0}, номер жезла - {1}",
                    adapter.Name, number));
            }

            // Marking the adapter as processed is what ends a devassign wait on this device.
            adapter.DeviceProcessed = true;

            // The reply carries the init time, so the client can show it without reading the
            // device again.
            send = new XElement("ca",
                new XElement("status", true), new XElement("init", init));

            return send;
        } 
        #endregion

        #region QueueEvent
        /// <summary>
        /// Функция добавления событий клиенту в очередь отправки.
        /// </summary>
        /// <param name="evt">Событие для добавления.</param>
        internal void QueueEvent(SystemEventArgs evt)
        {
            // Only queues the event. EventCycle sends events in FIFO order, one at a time.
            lock (_eventqueue)
                _eventqueue.Enqueue(evt);
        } 
        #endregion

        #region Terminate
        /// <summary>
        /// Останавливает сессию с клиентом.
        /// </summary>
        internal void Terminate()
        {
            try
            {
                // The _terminated guard makes repeated calls act only once, for example a null
                // message after a disconnect command. Because the flag is set last, a call that
                // failed partway runs the whole sequence again the next time.
                if (!_terminated)
                {
                    // Cleared first so the three loops stop after their current iteration.
                    _active = false;

                    _service._db.PutEvent(DateTime.UtcNow, (int)SystemEventType.ClientLogoff,
                        (IsAdmin) ? ((int)SystemEventLevel.Warning) : ((int)SystemEventLevel.Informational),
                        null, null, UserUUID, _socket.Origin.ToString());


                    // Commands and events not yet handled are dropped.
                    lock (_commandqueue)
                        _commandqueue.Clear();

                    lock (_eventqueue)
                        _eventqueue.Clear();

                    // Waking every pending completion lets a SendEvent blocked in WaitOne return.
                    // Since _ok stays false, it reports a timeout and logs it.
                    lock (_eventcompletes)
                    {
                        foreach (SystemEventCompletion sec in _eventcompletes)
                            sec._evt.Set();

                        _eventcompletes.Clear();
                    }

                    // Closed after the queues are emptied, so no work is left pointing at the
                    // socket.
                    _socket.Close();

                    _terminated = true;
                }
            }
            catch (Exception e)
            {
                // Errors are logged with the user's login and not rethrown, so callers such as
                // MessageCallback and the disconnect branch continue.
                Log(string.Format("Ошибка закрытия сессии клиента {0}", UserLogin), e, false);
            }
        } 
        #endregion
    }
}
