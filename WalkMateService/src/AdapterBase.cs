using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace WalkMateService
{
    /// <summary>
    /// Класс драйвера WalkMate.
    /// </summary>
    partial class AdapterBase : SolutionCommons.LoggedClass
    {
        protected internal const UInt16 ClockAddress = 0x8000;      // Адрес хранения данных о внутреннем времени устройства.
        protected internal const Int32 MemoryPageSize = 32;         // Размер страницы внутренней памяти устройства WalkMate.
        protected internal const Int32 MaxReadBytes = 28 * 8;       // Максимальное количество байт за одну попытку чтения записей о событиях.
        protected internal const Int32 DeviceEventSize = sizeof(UInt64);    // Размер одной записи о событии устройства.
        protected internal Boolean _active;
        protected internal CancellationTokenSource _instance;
        protected internal Guid? _devicetag;
        protected internal Int32? _devicenum;
        protected internal Boolean _deviceprocessed;
        protected internal Object _activelock = new Object();
        public Boolean Active
        { 
            get
            {
                lock (_activelock)
                {
                    // Возвращает состояние драйвера.
                    return _active;
                }
            }
            set
            {
                lock (_activelock)
                {
                    // SetActive runs only on an actual change and under the lock, so start and
                    // stop never overlap; _active is updated only if SetActive does not throw.
                    if (_active != value)
                    {
                        // Изменяет состояние драйвера.
                        SetActive(value);
                        _active = value;
                    }
                }
            }
        }
        public Guid? DeviceTag { get { return _devicetag; } set { _devicetag = value; } }
        public Int32? DeviceNumber { get { return _devicenum; } set { _devicenum = value; } }
        public Boolean DeviceProcessed { get { return _deviceprocessed; } set { _deviceprocessed = value; } }
        public event AdapterEventHandler OnEvent;
        protected internal void RaiseEvent(IDeviceAdapter a, AdapterEventArgs e)
        {
            // Вызывает событие устройства.
            try
            {
                // Exceptions from handlers are logged and not passed to the caller.
                if (OnEvent != null) OnEvent(a, e);       // Вызывает событие, только если к нему подключились.
                // A disconnect clears the tag and the processed flag after the handlers have run,
                // so they still see the wand that went away.
                if (e.EventType == AdapterEventType.Disconnected)
                {
                    // Устройство отключилось - сбрасывает вспомогательные данные.
                    _devicetag = null;
                    _deviceprocessed = false;
                }
            }
            catch(Exception ex) { Log("Ошибка при вызове обработчика события.", ex, false); }
        }
        protected internal Object _exchangelock = new Object();
        protected internal Boolean _logopenfail = true;
        protected internal SendDelegate _sd;
        protected internal Thread _lifecycle;
        protected internal Boolean _deviceconnected;
        protected internal Object _connectedlock = new Object();
        public Boolean DeviceConnected
        {
            get
            {
                lock (_connectedlock)
                {
                    // Возвращает состояние подключения устройства.
                    return _deviceconnected;
                }
            }
        }
        internal AdapterBase(SolutionCommons.LogDelegate l) : base(l) { }
        /// <summary>
        /// All bus exchanges share _exchangelock so requests and replies from different threads do
        /// not interleave.
        /// </summary>
        public Boolean Ping()
        {
            // Отправляет пакет проверки соединения устройству.
            lock(_exchangelock) return LBUSOperations.Ping.Result(_sd) != null;
        }
        public Int32 ReadDeviceNumber()
        {
            // Считывает из памяти устройства его номер.
            lock (_exchangelock) return LBUSOperations.ReadEEPROM.Result(_sd, 5, 1)[0];
        }
        public Boolean WriteDeviceNumber(Byte number)
        {
            // Записывает в память устройства его номер.
            lock (_exchangelock) return LBUSOperations.WriteEEPROM.Result(_sd, 0x05, new Byte[]{ number }, true) != null;
        }
        public DateTime ReadInitDateTime()
        {
            // Считывает из памяти устройства дату и время его инициализации.
            lock (_exchangelock)
            {
                Byte[] rn = LBUSOperations.ReadEEPROM.Result(_sd, 0x00, 5);
                // Years are stored as an offset from 2000 in one byte, seconds are not stored, and
                // the value is read as UTC.
                return new DateTime(2000 + rn[0], rn[1], rn[2], rn[3], rn[4], 0, DateTimeKind.Utc);
            }
        }
        public bool WriteInitDateTime(DateTime dt)
        {
            // Записывает в память устройства дату и время его инициализации.
            lock (_exchangelock)
            {
                Byte[] sn = new Byte[5];
                // Only years 2000..2255 fit in the byte; seconds are dropped to match what is read
                // back.
                sn[0] = (Byte)(dt.Year - 2000);
                sn[1] = (Byte)dt.Month;
                sn[2] = (Byte)dt.Day;
                sn[3] = (Byte)dt.Hour;
                sn[4] = (Byte)dt.Minute;
                return LBUSOperations.WriteEEPROM.Result(_sd, 0x00, sn, true) != null;
            }
        }
        public DeviceClockState ReadClockState()
        {
            // Считывает с устройства его состояние (по сути - внутренний календарь с блоком состояния).
            lock (_exchangelock)
            {
                Byte[] b = LBUSOperations.ReadI2C.Result(_sd, ClockAddress, 16);
                // The last byte of the 16-byte block is dropped before parsing.
                return new DeviceClockState(b.Take(b.Length - 1).ToArray());
            }
        }
        public Boolean WriteClockState(DeviceClockState state)
        {
            // Записывает в устройство его состояние (по сути - внутренний календарь).
            lock (_exchangelock)
            {
                if (LBUSOperations.WriteI2C.Result(_sd, ClockAddress, state.RawData, false) == null) throw new InvalidOperationException();
                DeviceClockState written = new DeviceClockState(LBUSOperations.ReadI2C.Result(_sd, ClockAddress, 16));
                // The clock is read back after writing; a difference of under 60 seconds either way
                // counts as success.
                return Math.Abs((state.ClockValue - written.ClockValue).TotalSeconds) < 60;
            }
        }
        public EventMarker ReadEventMarker()
        {
            // Считывает с устройства маркер событий.
            lock (_exchangelock)
            {
                Byte[] m = LBUSOperations.ReadEEPROM.Result(_sd, 0x06, 2);
                if (m == null) throw new InvalidOperationException();
                return new EventMarker(m);
            }
        }
        public Boolean WriteEventMarker(EventMarker marker)
        {
            // Записывает в устройство его маркер событий.
            lock (_exchangelock) return LBUSOperations.WriteEEPROM.Result(_sd, 0x06, marker.RawData, true) != null;
        }
        public UInt16 ReadI2CMemorySize()
        {
            // Считывает с устройства размер его внутренней памяти.
            lock (_exchangelock)
            {
                // Page count times 32 bytes times 8; example: 8 pages give 8 * 32 * 8 = 2048
                // bytes. The cast to UInt16 wraps for 256 pages, since the page count is a single
                // byte.
                UInt16 v = (UInt16)(LBUSOperations.ReadEEPROM.Result(_sd, 0x08, 1)[0] * MemoryPageSize * 8);  // Запрашивает количество страниц в памяти устройства (EEPROM мастера).
                // Probing the last address within the reported size checks that the size is real
                // before it is used as the wrap point.
                if (LBUSOperations.ReadI2C.Result(_sd, (UInt16)(v - 1), 1) == null) throw new InvalidOperationException();     // Если указан неверный размер памяти, память не будет считана полностью.
                return v;
            }
        }
        public DeviceEventEntry[] ReadEvents()
        {
            // Считывает с устройства записи о событиях.
            DeviceClockState state = ReadClockState();    // Считывает состояние устройства.
            EventMarker marker = ReadEventMarker();      // Считывает маркер событий устройства.
            Int32 size = ReadI2CMemorySize();
            // Every entry is 8 bytes, so both the marker and the size must be multiples of 8 or
            // the chunk loop and the 8-byte split would misalign.
            if (marker.Address % DeviceEventSize != 0 || size % DeviceEventSize != 0) throw new InvalidOperationException();   // Если считалась неверная информация.
            // The marker address is the next write position in the ring of events; without
            // overflow only bytes 0..address-1 hold data, with overflow the whole memory is read
            // starting at the marker so the oldest entry comes first.
            UInt16 end = marker.Address;                                   // Сколько буду считывать - если не было переполнения, до маркера, а иначе всё.
            Int32 length = marker.Overflow ? size : end;
            Byte[] buffer = new Byte[length]; // Буффер под записи о событиях.
            UInt16 address = marker.Overflow ? end : (UInt16)0;    // С какой ячейки буду читать - если не было переполнения, с начала памяти, а иначе с ячейки, следующей за маркером.
            Int32 offset = 0;
            Int32 count;
            while (offset < length)
            {
                // Считывает из памяти устройства записи о событиях по частям.
                count = address < end ? end - address : size - address;
                if (count > MaxReadBytes) count = MaxReadBytes;
                // The reply may be longer than requested, so only count bytes are copied; a null
                // reply throws here and aborts the whole read.
                lock (_exchangelock) LBUSOperations.ReadI2C.Result(_sd, address, (Byte)count).Take(count).ToArray().CopyTo(buffer, offset);
                address += (UInt16)count;
                if (address >= size) address = 0; // Дошёл до конца памяти - продолжает чтение с её начала.
                offset += count;
            }
            List<DeviceEventEntry> events = new List<DeviceEventEntry>();
            for (Int32 i = 0; i < length; i += DeviceEventSize)
                events.Add(new DeviceEventEntry(buffer.Skip(i).Take(DeviceEventSize).ToArray(), state.MaskFlag));    // Преобразует считанные данные в записи о событиях.
            return events.ToArray();
        }
        public DeviceBatteryState ReadBatteryState(UInt16 address, Boolean mask)
        {
            // Считывает состояние аккумулятора устройства.
            if (address > 0x7FFF) throw new ArgumentOutOfRangeException();
            try
            {
                // Считывает последнюю запись о состоянии аккумулятора, попавшую в память устройства.
                DeviceEventEntry entry;
                lock (_exchangelock) entry = new DeviceEventEntry(LBUSOperations.ReadI2C.Result(_sd, address, DeviceEventSize), mask);
                return entry.BatteryLow ? DeviceBatteryState.Low : DeviceBatteryState.OK;
            }
            catch(Exception) { return DeviceBatteryState.Unknown; }
        }
        public DateTime InitDevice()
        {
            // Вызывает инициализацию устройства.
            DeviceClockState state = ReadClockState();
            DateTime dt = DateTime.UtcNow;
            state.ClockValue = dt;
            // Seconds are cut off because the device stores the setup time only to the minute;
            // this is the value returned and stored.
            DateTime ct = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, dt.Kind);
            // Short-circuit order: the marker is cleared only after the clock is set, and the
            // setup date only after both succeed.
            if (WriteClockState(state) && WriteEventMarker(new EventMarker(null)) && WriteInitDateTime(ct)) return ct;
            throw new InvalidOperationException("Ошибка инициализации устройства.");
        }
    }
}
