/*
 * Runs as a Windows service that collects data from devices attached through COM ports and stores
 * it in a local SQL Server Compact database. OnStart reads the registry settings, opens the
 * database, checks the license against the chip IDs of connected cables, builds one adapter per
 * stored port and starts a SessionEngine. Adapter callbacks come in through DeviceEventCallback.
 * Connects and disconnects are tracked in the shared _devices list under a lock, written as events
 * to the database, and passed on to the session engine. StartSearch swaps in adapters for every
 * serial port until the first connect makes that port the only stored one.
 */
namespace WalkMateService
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Diagnostics;
   using System.IO;    
   using System.Reflection;   
   using System.Security.Cryptography;
   using System.ServiceProcess;
   using System.Text;    
   using System.Threading;
   using System.Linq;
   using System.Xml.Linq;
   using FTChipID;
   using Microsoft.Win32;
   using SolutionCommons;
   using System.Data.SqlServerCe;
   using PORTS_record = DatabaseEngine.WalkMateDataContext.PORTS_record;
   using DEVICES_record = DatabaseEngine.WalkMateDataContext.DEVICES_record;
   using SYSTEM_EVENTS_record = DatabaseEngine.WalkMateDataContext.SYSTEM_EVENTS_record;
   using System.IO.Ports;

   /// <summary>
   /// Owns the database, session engine and adapter list for one service run. All three are created
   /// in OnStart and released in OnStop or Dispose.
   /// </summary>
   public class WMService : ServiceBase
   {
      internal const string _settingskey = "SOFTWARE\\Ixtalor\\WalkMate";
      /// <summary>
      /// Set only by CheckLicense. It stays false until a license matching a connected cable has a
      /// verified signature.
      /// </summary>
      internal bool _validlic { get; private set; }

      internal DatabaseEngine _db;
      /// <summary>
      /// Receives device events from this class through PropagateEvent. Its AdminConnected flag
      /// decides whether connect processing runs at once.
      /// </summary>
      internal SessionEngine _se;
      private Dictionary<string, object> _settings = new Dictionary<string, object>();
      internal List<IDeviceAdapter> _adapters = new List<IDeviceAdapter>();
      /// <summary>
      /// Numbers of the devices currently connected. It is used to detect two connected devices
      /// with the same number, so every access is locked.
      /// </summary>
      private List<int> _devices = new List<int>();
      /// <summary>
      /// True while search mode is on. The first device connect then makes its port the only stored
      /// one.
      /// </summary>
      private bool _search;
      /// <summary>
      /// The last license problem found by CheckLicense. It is written into the bad-license events.
      /// </summary>
      private string _licerr;
      /// <summary>
      /// Makes sure a failed license is written to the database only once per start. OnStart sets
      /// it again.
      /// </summary>
      private bool _reportlicfail;
      private IContainer components;
      private EventLog WMServiceLog;

      public WMService()
      {
         this.InitializeComponent();
      }

      protected override void OnStart(string[] args)
      {
         this.Log("Запуск службы...");
         try
         {
            // Re-armed here so this start can record one license failure event.
            _reportlicfail = true;
            //loading settings
            string datafolder = string.Format("{0}\\Ixtalor\\WalkMate", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

            if (!Directory.Exists(datafolder))
               Directory.CreateDirectory(datafolder);

            // The database file sits in the per-user application data folder, which the lines
            // above create when it is missing.
            _db = new DatabaseEngine(this.Log, string.Format("Provider=Microsoft.SQLSERVER.CE.OLEDB.4.0;Data Source={0}\\WalkMate.sdf", datafolder));

            this.LoadSettings();

            // The list is emptied before CheckLicense so its activation loop finds no adapters.
            // Activation here happens through the flag passed to CreateAdapters instead.
            _adapters.Clear();

            this.CheckLicense();

            CreateAdapters(_db.GetPorts(), this.LicenseValid());

            ushort port = 22352;
            // The port number is fixed here rather than read from the settings.
            _se = new SessionEngine(this.Log, port, this);
         }
         catch (Exception e)
         {
            this.Log("Ошибка запуска службы", e, true);
            throw;
         }
         this.Log("Служба запущена.");
      }

      /// <summary>
      /// Creates one COM adapter per stored port record, subscribes it to DeviceEventCallback and
      /// sets it active only when activate is true. A port that fails is logged and skipped, so the
      /// other ports still get adapters.
      /// </summary>
      private void CreateAdapters(List<PORTS_record> ports, bool activate)
      {
         foreach (PORTS_record port_rec in ports)
         {
            try
            {
               var adapter = new COMDeviceAdapter(this.Log, port_rec.PORT);
               adapter.OnEvent += this.DeviceEventCallback;
               adapter.Active = activate;
               _adapters.Add(adapter);
            }
            catch (Exception e)
            {
               this.Log(string.Format("Ошибка создания адаптера {0}.", port_rec), e);
            }
         }
      }

      protected override void OnStop()
      {
         this.Log("Остановка службы...");
         try
         {
            // Adapters are shut down first, because their callbacks still use _se and _db, which
            // are disposed after them.
            DisposeAdapters();            
            _se.Dispose();
            _adapters.Clear();
            _db.Dispose();
         }
         catch (Exception e)
         {
            this.Log("Ошибка остановки службы", e, true);
            throw;
         }
         this.Log("Служба остановлена.");
      }

      /// <summary>
      /// Marks each adapter's device as processed before deactivating it. A disconnect raised
      /// during shutdown is then recorded at informational level as DeviceCompletedForSession. Each
      /// adapter waits one second before deactivation, so N adapters take at least N seconds.
      /// Adapters stay in the list; callers clear it.
      /// </summary>
      private void DisposeAdapters()
      {
         foreach (IDeviceAdapter adapter in _adapters)
         {
            try
            {
               adapter.DeviceProcessed = true;
               Thread.Sleep(1000);
               adapter.Active = false;
               adapter.OnEvent -= this.DeviceEventCallback;
            }
            catch (Exception e)
            {
               string adname = "(Неизвестно)";
               if (adapter != null)
                  adname = adapter.Name;
               this.Log(string.Format("Ошибка удаления адаптера {0}.", adname), e);
            }
         }
      }

      /// <summary>
      /// Writes to the service event log. Entries with an exception become Error entries and the
      /// rest Information. Errors inside logging are swallowed, so logging never throws to its
      /// caller.
      /// </summary>
      internal void Log(string message, Exception e = null, bool showmethod = false)
      {
         try
         {
            if (showmethod)
            {
               // Frame 1 is the caller of Log. With showmethod, "Failure" logged from OnStart
               // becomes "OnStart: Failure".
               var stack = new StackFrame(1, false);
               MethodBase mth = stack.GetMethod();
               message = string.Format("{1}: {0}", message, mth.Name);
            }
            if (e != null)
            {
               message += "\nСообщение: " + e.Message;
               // The inner exception is appended as its full string, stack trace included, not
               // just its message.
               if (e.InnerException != null)
                  message += "\nВнутреннее исключение: " + e.InnerException;
            }
            this.WMServiceLog.WriteEntry(message, e == null ? EventLogEntryType.Information : EventLogEntryType.Error);
         }
         catch { }
      }

      //загружается из реестра
      private void LoadSettings()
      {
         try
         {
            this._settings.Clear();
            // The registry view follows the OS bitness, so a 32-bit process on a 64-bit system
            // reads the 64-bit hive.
            using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
               // OpenSubKey returns null when the key is absent. The exception that follows is
               // rethrown, so service start fails.
               using (var subKey = rootKey.OpenSubKey(_settingskey))
               {
                  foreach (string settingname in subKey.GetValueNames())
                     this._settings.Add(settingname, subKey.GetValue(settingname));
               }
            }
         }
         catch (Exception e)
         {
            this.Log("Ошибка при чтении настроек службы из реестра.", e);
            throw;
         }
      }

      //изменения сразу вносятся в реестр
      private void SaveSetting(string name, object value)
      {
         try
         {
            // The indexer adds or overwrites, so a new setting name needs no separate Add.
            this._settings[name] = value;
            using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
               // CreateSubKey opens the key, or creates it if it is missing, so writing works even
               // before the key exists.
               using (var subKey = rootKey.CreateSubKey(_settingskey))
                  subKey.SetValue(name, value);
            }
         }
         catch (Exception e)
         {
            this.Log(string.Format("Ошибка при записи настройки службы \"{0}\" в реестр ({1}).", name, value), e);
            throw;
         }
      }

      //возвращаем значение настройки из реестра
      internal static object ReadServiceSetting(string name)
      {
         using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
         {
            using (var subKey = rootKey.OpenSubKey(_settingskey))
               return subKey.GetValue(name);
         }
      }

      //записываем значение настройки в реестр
      internal static void WriteServiceSetting(string name, object value)
      {
         using (var rootKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
         {
            using (var subKey = rootKey.CreateSubKey(_settingskey))
               subKey.SetValue(name, value);
         }
      }

      #region device handling
      /// <summary>
      /// Routes adapter events: Connect and Disconnected have handlers. Any other type is logged as
      /// an error with the type's name and otherwise ignored.
      /// </summary>
      private void DeviceEventCallback(IDeviceAdapter adapter, AdapterEventArgs evt)
      {
         switch (evt.EventType)
         {
            case AdapterEventType.Connect:
               this.ProcessDeviceConnect(adapter);
               break;

            case AdapterEventType.Disconnected:
               this.ProcessDeviceDisconnect(adapter);
               break;

            default:
               this.Log(string.Format("Необрабатываемое событие адаптера {0}", adapter.Name), new InvalidEnumArgumentException(evt.EventType.ToString()));
               break;
         }

      }

      /// <summary>
      /// Removes the device's number from the connected set and records a type 6 event. It then
      /// tells the session engine either DeviceCompletedForSession, if the device was processed, or
      /// DeviceDisconnected.
      /// </summary>
      private void ProcessDeviceDisconnect(IDeviceAdapter adapter)
      {
         try
         {
            lock (this._devices)
            {
               // A device whose number was never read has nothing in _devices to remove.
               if (adapter.DeviceNumber.HasValue)
                  _devices.Remove(adapter.DeviceNumber.Value);
            }
            Guid? user_uuid = null;
            if (adapter.DeviceTag != null)
               user_uuid = _db.UserUUIDForDevice(adapter.DeviceTag.Value);

            // A processed device gives an informational level. An unprocessed one, such as a
            // device unplugged mid-read, gives level 6.
            _db.PutEvent(DateTime.UtcNow, 6, adapter.DeviceProcessed ? (int)SystemEventLevel.Informational : 6, null, adapter.DeviceTag, user_uuid, adapter.Name);
            _se.PropagateEvent(new SystemEventArgs(adapter.DeviceProcessed ? SystemEventType.DeviceCompletedForSession : SystemEventType.DeviceDisconnected, adapter));
         }
         catch (Exception e)
         {
            this.Log("Ошибка при обработке отключения устройства", e);
         }
      }

      /// <summary>
      /// Handles a new connection. It reads the device number, rejects duplicates and checks the
      /// license. For a registered device with no admin connected, it downloads and resets the
      /// device through ProcessDeviceEvents. Each path except the error catch ends by telling the
      /// session engine the outcome.
      /// </summary>
      private void ProcessDeviceConnect(IDeviceAdapter adapter)
      {
         if (this._search)
         {
            // In search mode, the first port that reports a device becomes the single stored port.
            this.UpdateCOMPort(adapter.Name);
         }

         Guid? guid = null;
         Guid? user_uuid = null;
         try
         {
            int number = adapter.ReadDeviceNumber();
            adapter.DeviceNumber = number;            
            bool exists = false;
            // The check and the add happen under one lock, so two adapters reporting the same
            // number at once cannot both pass as new.
            lock (this._devices)
            {
               if (_devices.Exists(item => item == number))
                  exists = true;
               else
                  _devices.Add(number);
            }
            if (!exists)
            {
               if (this.LicenseValid())
               {
                  DEVICES_record rec = _db.DeviceByNumber(number);
                  if (rec != null)
                  {
                     guid = rec.UUID;
                     user_uuid = rec.USER_UUID;
                     // The tag links the adapter to its database record. The disconnect handler
                     // uses it later to find the user.
                     adapter.DeviceTag = guid; 
                  }
                  DateTime devinit = adapter.ReadInitDateTime();
                  // Looks up which registered device was last initialized at the same moment. For
                  // an unknown number, this tells which known device it matches.
                  DEVICES_record fordate = _db.DeviceByInitDate(devinit);

                  _se.PropagateEvent(new SystemEventArgs(SystemEventType.DeviceConnected, adapter));

                  if (rec != null)
                  {
                     _db.PutEvent(DateTime.UtcNow, 4, (int)SystemEventLevel.Informational, null, guid, user_uuid, adapter.Name);
                     // While an admin is connected, the download is not started here and the
                     // device is not marked processed.
                     if (!_se.AdminConnected)
                     {
                        this.ProcessDeviceEvents(adapter);
                        adapter.DeviceProcessed = true;
                        _se.PropagateEvent(new SystemEventArgs(SystemEventType.DeviceReadyForSession, adapter));
                     }
                  }
                  else
                  {
                     // For an unregistered number, only a notice naming the port and number is
                     // recorded. Its events are not read.
                     string msg = string.Format("{0}, номер жезла - {1}", adapter.Name, number);
                     if (fordate != null)
                        msg += string.Format(", инициализация соответствует жезлу \"{0}\" номер {1}", fordate.NAME, fordate.NUMBER);
                     _db.PutEvent(DateTime.UtcNow, 4, (int)SystemEventLevel.Notice, null, guid, user_uuid, msg);
                     if (!_se.AdminConnected)
                     {
                        adapter.DeviceProcessed = true;                        
                        _se.PropagateEvent(new SystemEventArgs(SystemEventType.DeviceReadyForSession, adapter));
                     }
                  }
               }
               else
               {
                  // Without a valid license, only the stored license error is recorded and the
                  // device is released as processed.
                  _db.PutEvent(DateTime.UtcNow, 7, 9, null, null, null, _licerr);
                  adapter.DeviceProcessed = true;
                  _se.PropagateEvent(new SystemEventArgs(SystemEventType.DeviceBadLicense, adapter));
               }
            }
            else
            {
               // A second device with a number already in the set is not read. It is logged and
               // released so the session can continue.
               _db.PutEvent(DateTime.UtcNow, 7, 8, null, null, null, string.Format("Несколько жезлов с номером {0}", number));
               adapter.DeviceProcessed = true;
               _se.PropagateEvent(new SystemEventArgs(SystemEventType.DeviceReadyForSession, adapter));
            }
         }
         catch (Exception e)
         {
            this.Log("Ошибка подключения устройства", e);
         }
      }      

      /// <summary>
      /// Downloads a registered device's event queue into the database and then re-initializes the
      /// device. The order is fixed: stored events, then a count record, then InitDevice, then the
      /// new init time and a DeviceInitialized event. It is called only after ProcessDeviceConnect
      /// has found the number registered.
      /// </summary>
      private void ProcessDeviceEvents(IDeviceAdapter adapter)
      {
         var listr = new List<SYSTEM_EVENTS_record>();
         Guid? guid = null;
         Guid? user_uuid = null;
         int number = adapter.ReadDeviceNumber();
         DateTime devtime = adapter.ReadInitDateTime();
         var res = _db.DeviceByNumber(number);
         var fordate = _db.DeviceByInitDate(devtime);
         if (res != null)
         {
            DeviceEventEntry[] events = adapter.ReadEvents();
            guid = res.UUID;
            user_uuid = res.USER_UUID;
            adapter.DeviceTag = guid;

            DateTime? initt = _db.GetDeviceInitTime(guid.Value);
            // If the device's clock-of-initialization differs from the stored one, the device was
            // initialized elsewhere. A type 7 record stamped with the device's time is then queued
            // first.
            if (initt != null && !devtime.Equals(initt))
            {
               //добавляю запись о инициализации при чтении очереди событий
               listr.Add(SYSTEM_EVENTS_record.NewRecord(devtime, 7, 4, null, guid, user_uuid, fordate == null ? null : string.Format("Инициализация соответствует жезлу \"{0}\" номер {1}", fordate.NAME, fordate.NUMBER)));
            }

            // Each event is shifted by 10 ms more than the one before it: the first by 0, the
            // second by 10, the third by 20. This keeps identical device timestamps distinct.
            int delta = 0;
            if (events != null)
            {
               foreach (DeviceEventEntry evt in events)
               {
                  try
                  {
                     Guid? cp_uuid = _db.CheckpointUUIDByKey(evt.KeyNumber);

                     // An opened case gives type 7 with subtype 3. Otherwise it is type 1, with
                     // subtype 2 for low battery and 1 otherwise.
                     int eventtype = evt.CaseOpened ? 7 : 1;
                     int eventsubtype =
                        eventtype == 7 ? 3 : eventtype == 1 ? (evt.BatteryLow ? 2 : 1) : 0;
                     DateTime dt = evt.DateTime.AddMilliseconds(delta);

                     // A key with no known checkpoint keeps its raw number as two-digit hex text,
                     // so key 10 is stored as "0x0a".
                     listr.Add(SYSTEM_EVENTS_record.NewRecord(dt, eventtype, eventsubtype, cp_uuid, guid, user_uuid, cp_uuid == null ? "0x" + evt.KeyNumber.ToString("x2") : null));
                  }
                  catch (Exception e)
                  {
                     // One bad entry becomes a type 0 record carrying the error text, and the loop
                     // goes on with the rest.
                     listr.Add(SYSTEM_EVENTS_record.NewRecord(DateTime.UtcNow, 0, 0, null, guid, user_uuid, e.Message));
                  }

                  delta += 10;
               }
            }
            // The whole batch is written in one call, and only after every entry has been
            // converted.
            this._db.PutEvents(listr);
            // Records how many entries were read, with 0 when the device returned no list.
            _db.PutEvent(DateTime.UtcNow, 3, 1, null, guid, user_uuid, (events == null ? 0 : events.Count()).ToString());

            // The device is reset only after its events are stored, and the new init time is saved
            // against its UUID.
            DateTime init = adapter.InitDevice();

            _db.PutDeviceInitTime(guid.Value, init);

            _db.PutEvent(DateTime.UtcNow, (int)SystemEventType.DeviceInitialized, (int)SystemEventLevel.Informational, null, guid, user_uuid, null);
         }
         else
         {
            string msg = string.Format("Неизвестный жезл (номер {0})", number);
            if (fordate != null)
               msg += string.Format(", инициализация соответствует жезлу \"{0}\" номер {1}", fordate.NAME, fordate.NUMBER);
            listr.Add(SYSTEM_EVENTS_record.NewRecord(DateTime.UtcNow, 4, 0, null, guid, user_uuid, msg));
         }
      }

      // на входе ничего, на выходе - действие или бездействие сервиса при обращениях с устройства      
      internal bool LicenseValid()
      {
         return this._validlic;
      }

      /// <summary>
      /// Looks for a license file for each connected cable and verifies its signature. It sets
      /// _validlic and _licerr, and writes one failure event per start if the license is not valid.
      /// Later problems overwrite earlier messages. With no files and no cables, the message ends
      /// as the no-cable one, because the loop never runs.
      /// </summary>
      internal void CheckLicense()
      {
         try
         {
            this._licerr = string.Empty;

            var licenses = new List<LicenseObject>();

            // License files are looked for only in the folder of the running executable, not in
            // its subfolders.
            string _dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            licenses.Clear();
            foreach (string _fn in Directory.GetFiles(_dir, "*.kns", SearchOption.TopDirectoryOnly))
            {
               string[] arStr = _fn.Split(new char[] { '.' });
               // Keeps only names whose last dot-separated part is exactly "kns".
               if (arStr.Last() == "kns")
               {
                  //license file exists, proceed
                  var l = new LicenseObject();
                  l.File = _fn;
                  try
                  {
                     // A file that fails to load is still added with no data. A lookup that then
                     // reaches it throws, which the format-error catch below handles.
                     l.Data = XElement.Load(_fn);
                  }
                  catch { this._licerr = string.Format("Ошибка загрузки файла лицензии {0}.", Path.GetFileName(_fn)); }
                  licenses.Add(l);
               }
            }

            if (licenses.Count == 0)
               this._licerr = "Не установлен лицензионный файл.";

            int devs = 0;
            // Counts the connected cables whose chip IDs can serve as hardware keys.
            ChipID.GetNumDevices(ref devs);

            if (devs == 0)
               this._licerr = "Не подключён ни один соединительный шнур.";

            int id = 0;
            this._validlic = false;

            //если хоть с одним шнуром совпадение нашлось
            //лицензия действительна
            string res = string.Empty;

            for (int i = 0; i < devs; i++) //переборка всех подключённых шнуров
            {
               ChipID.GetDeviceChipID(i, ref id);

               if (res != string.Empty) res += ", ";
               // Collects every chip ID seen so far for the final error message, printed unsigned:
               // an ID of -2 shows as 4294967294.
               res += ((uint)id).ToString();

               LicenseObject l = null;
               try
               {
                  // A file matches a cable only if it is named lic followed by the unsigned chip
                  // ID with the .kns extension, and its PARAMS CHIPID attribute holds the same
                  // number.
                  l = licenses.FirstOrDefault(lic => lic.File == string.Format(@"{0}\lic{1}.kns", _dir, (uint)id) && lic.Data.Element("PARAMS").Attribute("CHIPID").Value == ((uint)id).ToString());
               }
               catch { this._licerr = "Ошибка формата лицензии"; }

               if (l != null)
               {
                  l.HardwareKey = (uint)id;

                  // start verif 
                  var rsaProvider = new RSACryptoServiceProvider();

                  string publicKey = "<RSAKeyValue><Modulus>u5Nw5CRgBiFMAxePEZhGkh2gz1k28JvXjZKIEO0ClLL8xccaR/iQ78LRUkW5Tzj/n5ZQCYIRq7MPIKB0QY4arQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

                  rsaProvider.FromXmlString(publicKey);
                  // The signed bytes are the PARAMS element as unformatted UTF-8 XML with " />"
                  // shortened to "/>". Any other serialization gives different bytes and fails
                  // verification.
                  byte[] data = Encoding.UTF8.GetBytes(l.Data.Element("PARAMS").ToString(SaveOptions.DisableFormatting).Replace(" />", "/>")); ;
                  // The decoded signature bytes are reversed before they go to VerifyData.
                  byte[] sigPktKey = Convert.FromBase64String(l.Data.Element("SIGNATURE").Value).Reverse().ToArray();
                  // Valid means the MD5-based RSA signature checks out and the chip ID is nonzero.
                  this._validlic = rsaProvider.VerifyData(data, CryptoConfig.MapNameToOID("MD5"), sigPktKey) && (l.HardwareKey != 0);

                  this._licerr = string.Empty;
                  if (!this._validlic)
                     this._licerr = "Неправильная подпись лицензии.";
                  // end verifification

                  //если лицензия действитльна - подключачем все адаптеры
                  if (this._validlic)
                  {
                     try
                     {
                        // Activates any adapters already in the list. At service start the list is
                        // still empty here.
                        foreach (IDeviceAdapter ad in this._adapters)
                           ad.Active = true;
                     }
                     catch { }
                  }

                  // The first cable with a matching file ends the search, whether or not its
                  // signature verified.
                  break;
               }
               else
               {
                  //если не нашли лицензию на данный шнур
                  this._licerr = string.Format("Нет лицензионного файла, подходящего к имеющимся шнурам: {0}.", res);
               }
            }
         }
         catch (Exception e)
         {
            this._validlic = false;
            this._licerr = string.Format("Общая ошибка обработки лицензии: {0}", e.Message);
         }

         try
         {
            // The failure event is written only for the first failure after each start, so
            // repeated checks do not flood the log.
            if (!this._validlic)
            {
               if (this._reportlicfail)
               {
                  this._reportlicfail = false;
                  _db.PutEvent(DateTime.UtcNow, 7, 9, null, null, null, this._licerr);
               }
            }
         }
         catch (Exception e)
         {
            this.Log("Ошибка добавления события неверной лицензии: {0}", e);
         }
      }

      /// <summary>
      /// Switches to search mode. It drops the current adapters, re-checks the license, then opens
      /// an active adapter on every serial port the system reports. If anything outside the
      /// per-port loop fails, it leaves search mode, rebuilds active adapters from the stored ports
      /// and rethrows.
      /// </summary>
      internal void StartSearch()
      {
         try
         {
            this.DisposeAdapters();
            this._adapters.Clear();
            this._search = true;
            Thread.Sleep(5000); //чтобы служба не закрывалась, если из COM не читается ничего
            this.CheckLicense();
            if (!this.LicenseValid())
               throw new InvalidOperationException(this._licerr);
            string[] ports = SerialPort.GetPortNames();
            COMDeviceAdapter adapter;
            foreach (string port in ports)
            {
               adapter = null;
               try
               {
                  adapter = new COMDeviceAdapter(this.Log, port);
                  adapter.OnEvent += this.DeviceEventCallback;
                  adapter.Active = true;
                  this._adapters.Add(adapter);
               }
               catch (Exception e)
               {
                  this.Log("Ошибка добавления адаптера в режиме поиска", e);
                  // A port that fails is unsubscribed and disposed, and the remaining ports are
                  // still tried.
                  if (adapter != null)
                  {
                     adapter.OnEvent -= this.DeviceEventCallback;
                     adapter.Dispose();
                  }
                  //continue as if nothing! other adapters might be active
               }
            }
         }
         catch(Exception e)
         {
            this.Log("Общая ошибка включения поиска", e);
            this._search = false;
            this.DisposeAdapters();            
            this.CreateAdapters(this._db.GetPorts(), true);
            throw;
         }
      }

      /// <summary>
      /// Makes the named port the only stored port and deactivates every other adapter. Those
      /// adapters stay in the list. Search mode is turned off first, so later connects do not
      /// repeat this.
      /// </summary>
      internal void UpdateCOMPort(string name)
      {
         this._search = false;
         try
         {
            foreach (var port in _db.GetPorts())
               _db.RemovePort(port.PORT);
            
            _db.AddPort(name);
            foreach (IDeviceAdapter adapter in _adapters)
            {
               if (adapter.Name != name)
                  adapter.Active = false;
            }
         }
         catch (Exception e)
         {
            this.Log("Ошибка обновления используемого COM-порта", e);
            throw;
         }
      }

      /// <summary>
      /// Replaces a device's number in the connected set after it is renumbered. Errors are
      /// ignored.
      /// </summary>
      internal void DevNumChange(byte oldnumber, byte newnumber)
      {
         lock(this._devices)
         { 
            try
            {
               _devices.Remove(oldnumber);
               _devices.Add(newnumber);
            }
            catch { }
         }
      }

      /// <summary>
      /// One license candidate: its path, its parsed XML (empty if loading failed), and the chip ID
      /// it was matched to.
      /// </summary>
      internal class LicenseObject
      { 
         internal string File;
         internal XElement Data;
         internal uint HardwareKey;
      }
      #endregion

      /// <summary>
      /// Releases the designer components together with the session engine and the database when
      /// disposing.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing && (components != null))
         {
            components.Dispose();
            _se.Dispose();
            _db.Dispose();
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// Sets the event log and source that Log writes to, and the service name.
      /// </summary>
      private void InitializeComponent()
      {
         this.WMServiceLog = new System.Diagnostics.EventLog();
         ((System.ComponentModel.ISupportInitialize)(this.WMServiceLog)).BeginInit();
         // 
         // WMServiceLog
         // 
         this.WMServiceLog.Log = "Система Ход-Тест";
         this.WMServiceLog.Source = "Служба Ход-Тест";
         // 
         // WMService
         // 
         this.ServiceName = "WalkMate";
         ((System.ComponentModel.ISupportInitialize)(this.WMServiceLog)).EndInit();

      }

   }
}
