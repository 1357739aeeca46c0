using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SolutionCommons;
using System.Data.Linq.Mapping;
using System.Data.Common;
using System.Data;
namespace WalkMateService{
    /// <summary>Содержит методы для доступа к данным</summary>
   public sealed partial class DatabaseEngine:LoggedClass , IDisposable{
      
     /// <summary>Соединение с БД</summary>
      private IDbConnection _conn;
      /// <summary> Создает объект для работы с БД</summary>
      /// <param name="l">Обработчик событий приложения</param>
      /// <param name="cs">Строка подключения</param>
      public DatabaseEngine(LogDelegate l,String cs):base(l){
         // All access goes through this one shared connection. Every method locks on it and wraps
         // it in a short-lived data context, so database calls from different threads run one at a
         // time.
         _conn = TypedConnectionFromOle(cs);
         lock (_conn)
            using(WalkMateDataContext db = new WalkMateDataContext(_conn))
               if (!db.DatabaseExists()) 
                  db.InitializeDatabase();
         // The connection is opened only after the existence check and any database creation have
         // run on it.
         OpenConnection();
      }
      /// <summary>Открывает соединение с БД</summary>
      private void OpenConnection() {
         if (_conn.State == ConnectionState.Broken || _conn.State == ConnectionState.Closed) {
            // A broken connection has to be closed before it can be reopened.
            if (_conn.State == ConnectionState.Broken) _conn.Close();
            _conn.Open();
         }
      }
     /// <summary>Закрывает соединение с БД</summary>
      public void Dispose(){
         try {
            if (_conn != null) {
               if (_conn.State!=ConnectionState.Closed) _conn.Close();
               _conn.Dispose();
            }

         }catch (Exception e){
            
            Log("Ошибка освобождения ресурсов механизма БД", e, false);
         }
      }

      /// <summary>
      /// The finalizer goes through Dispose so the connection is released even if Dispose is never
      /// called. Any exception there is logged, not thrown.
      /// </summary>
      ~DatabaseEngine() {
         Dispose();
      }
      /// <summary>Создает соединение нужного строгого типа с БД</summary>
      /// <param name="cs">Строка подключения</param>
      /// <returns></returns>
      private static IDbConnection TypedConnectionFromOle(String cs) {
         // The Provider entry is located and removed because SqlConnection and SqlCeConnection
         // reject an OLE DB Provider keyword. For example, "Provider=SQLOLEDB;Data Source=x"
         // yields provider "SQLOLEDB" and connection string "Data Source=x".
         var pairs = new List<String>(cs.Split(';'));
         // Index 8 is just past the 8-letter word "Provider", so both "Provider=" and "Provider ="
         // match. A string with no such entry makes Find return null, and this line throws.
         var provider = pairs.Find((f) => f.StartsWith("Provider") && (f.IndexOf("=") == 8 || f.IndexOf(" ") == 8)).Split('=')[1].Trim();
         pairs.RemoveAll((f) => f.StartsWith("Provider") && (f.IndexOf("=") == 8 || f.IndexOf(" ") == 8));
         // Provider names are compared exactly, including case. Any other value is refused.
         switch (provider) {
            case "SQLOLEDB":
               return new System.Data.SqlClient.SqlConnection(String.Join(";", pairs.ToArray()));
            case "Microsoft.SQLSERVER.CE.OLEDB.4.0":
               return new System.Data.SqlServerCe.SqlCeConnection(String.Join(";", pairs.ToArray()));
            default:
               throw new InvalidOperationException("Указанный поставщик данных не поддерживается.");
         }
      }
      /// <summary>Формирует строку имени и инициалов по Ф.И.О. пользователя</summary>
      /// <param name="u">Запись о пользователе</param>
      /// <returns></returns>
      private static String FormatNameFromUserEntity(WalkMateDataContext.USERS_record u) {
         // Gives the last name followed by initials, skipping blank parts. For example, "Doe",
         // "John", "Quincy" gives "Doe J. Q.", and with no last name it gives "J. Q.". If all
         // three are blank, the result is an empty string.
         var res = String.Empty;
         var fname = u.FIRST_NAME;
         var mname = u.MIDDLE_NAME;
         var lname = u.LAST_NAME;
         if (!String.IsNullOrWhiteSpace(lname)) res += lname;
         if (!String.IsNullOrWhiteSpace(fname)) {
            if (res != String.Empty) res += " ";
            res += fname.Substring(0, 1) + ".";
         }
         if (!String.IsNullOrWhiteSpace(mname)) {
            if (res != String.Empty) res += " ";
            res += mname.Substring(0, 1) + ".";
         }
         return res;
      }
      /// <summary>Записывает в БД события СКУД и сервиса</summary>
      /// <param name="events">Список событий</param>
      internal void PutEvents(IEnumerable<WalkMateDataContext.SYSTEM_EVENTS_record> events) {
         lock (_conn)
         using (var db = new WalkMateDataContext(_conn)) {
            // The whole batch goes to the database in a single SubmitChanges call.
            db.SYSTEM_EVENTS.InsertAllOnSubmit(events);
            db.SubmitChanges();
         }
      }
      /// <summary>Записывает в БД событие СКУД или сервиса</summary>
      /// <param name="time">Время события</param>
      /// <param name="type">Тип</param>
      /// <param name="state">Состояние</param>
      /// <param name="checkpoint">КПП</param>
      /// <param name="device">Устройство</param>
      /// <param name="user">Пользователь ID</param>
      /// <param name="misc">Доп. информация</param>
      internal void PutEvent(DateTime time, Int32 type, Int32 state, Guid? checkpoint, Guid? device, Guid? user, String misc) {
         lock (_conn)
         using (var db = new WalkMateDataContext(_conn)) {
            db.SYSTEM_EVENTS.InsertOnSubmit(WalkMateDataContext.SYSTEM_EVENTS_record.NewRecord(time, type, state, checkpoint, device, user, misc));
            db.SubmitChanges();
         }
      }
      /// <summary>Возвращает UUID КПП по его номеру</summary>
      /// <param name="key">Номер КПП</param>
      /// <returns></returns>
      internal Guid? CheckpointUUIDByKey(UInt32 key) {
         WalkMateDataContext.CHECKPOINTS_record res = null;
         lock (_conn)
            using (var db = new WalkMateDataContext(_conn)) {
               res = db.CHECKPOINTS.Where((cp) => cp.KEY_NUMBER == key).FirstOrDefault();
            }
         // Returns null when no checkpoint has this key. If several match, the first one returned
         // is used.
         return (res == null) ? (Guid?)null : res.UUID;
      }
      /// <summary>Возвращает запись устройства по его номеру</summary>
      /// <param name="number">Номер устройства</param>
      /// <returns></returns>
      internal WalkMateDataContext.DEVICES_record DeviceByNumber(Int32 number) {
         WalkMateDataContext.DEVICES_record res = null;
         lock (_conn)
            using (var db = new WalkMateDataContext(_conn)) {
               res = db.DEVICES.Where((d) => d.NUMBER == number).FirstOrDefault();
            }
         return res;
      }
      /// <summary>Возвращает запись устройства по его дате инициализации</summary>
      /// <param name="date">Дата инициализации</param>
      /// <returns></returns>
      internal WalkMateDataContext.DEVICES_record DeviceByInitDate(DateTime date) {
         WalkMateDataContext.DEVICES_record res = null;
         lock (_conn)
            using (var db = new WalkMateDataContext(_conn)) {
               // Matches only a device whose LAST_INIT is exactly equal to the given date. Returns
               // null if none match.
               res = db.DEVICES.FirstOrDefault(item => item.LAST_INIT.Equals(date));
            }
         return res;
      }
      /// <summary>Возвращает дату последней инициализации</summary>
      /// <param name="uuid">Уникальный идентификатор устройства</param>
      /// <returns></returns>
      internal DateTime? GetDeviceInitTime(Guid uuid) {
         DateTime? res = null;
         lock (_conn)
            using (var db = new WalkMateDataContext(_conn)) {
               // Single throws if no device, or more than one, has this UUID. A device with no
               // LAST_INIT gives null.
               res = db.DEVICES.Single(item => item.UUID == uuid).LAST_INIT;
            }
         return res;
      }
      /// <summary>Записывает дату последней инициализации устройства</summary>
      /// <param name="uuid">Уникальный идентификатор устройства</param>
      /// <param name="time">Дата инициализации</param>
      internal void PutDeviceInitTime(Guid uuid, DateTime time) {
         lock (_conn)
         using (var mgr = new WalkMateDataContext(_conn)) {
            // Throws if the UUID does not match exactly one device.
            var d = mgr.DEVICES.Single(item => item.UUID == uuid);
            d.LAST_INIT = time;
            mgr.SubmitChanges();

         }
      }
      /// <summary>Записывает номер устройства</summary>
      /// <param name="uuid">Уникальный идентификатор устройства</param>
      /// <param name="number">Номер</param>
      internal void PutDeviceNumber(Guid uuid, Byte number) {
         // The number is limited to 0–255 here, although AddDevice takes an Int32.
         lock (_conn)
         using (var mgr = new WalkMateDataContext(_conn)) {
            var d = mgr.DEVICES.Single(item => item.UUID == uuid);
            d.NUMBER = number;
            mgr.SubmitChanges();

         }
      }
      /// <summary>Возвращает уникальный идентификатор пользователя по уникальному идентификатору его устройства</summary>
      /// <param name="device">Уникальный идентификатор устройства</param>
      /// <returns></returns>
      internal Guid? UserUUIDForDevice(Guid device) {
         Guid? res = null;
         lock (_conn)
            using (var db = new WalkMateDataContext(_conn)) {
               // Throws when the device is missing. Returns null when the device has no user
               // assigned.
               res = db.DEVICES.Single(item => item.UUID == device).USER_UUID;
            }
         return res;
      }
      /// <summary>Возвращает пользователя, который зарегистрирован на данном устройстве</summary>
      /// <param name="device">Идентификатор устройства</param>
      /// <returns></returns>
      internal WalkMateDataContext.USERS_record UserForDevice(Guid device) {
         WalkMateDataContext.USERS_record res = null;

         lock (_conn)
            using (var db = new WalkMateDataContext(_conn)) {
               // Any failure, such as a missing device, a missing user or duplicates, is reported
               // as null rather than thrown.
               try {
                  Guid? user = db.DEVICES.Single(dev => (dev.UUID == device)).USER_UUID;
                  res = db.USERS.Single(item => item.UUID == user);
               } catch {
                  res = null;
               }
            }

         return res;
      }
      /// <summary>Возвращает запись о пользователе по логину</summary>
      /// <param name="login">Логин</param>
      /// <returns></returns>
      internal WalkMateDataContext.USERS_record UserByLogin(String login) {
         WalkMateDataContext.USERS_record res = null;
         lock (_conn)
            try {
               // Returns null if the login matches no user or more than one, or if the query
               // fails.
               using (var db = new WalkMateDataContext(_conn)) { res = db.USERS.Single(item => item.LOGIN == login); }
            } catch {
               res = null;
            }
         return res;
      }
      /// <summary>Возвращает список пользователей</summary>
      /// <returns></returns>
      internal List<WalkMateDataContext.USERS_record> GetUsers() {
         List<WalkMateDataContext.USERS_record> res = null;
         lock (_conn)
            try {
               // The list is built inside the using block because a LINQ to SQL query cannot run
               // after its context is disposed. On failure the result is null, not an empty list.
               using (var db = new WalkMateDataContext(_conn)) { res = db.USERS.AsEnumerable().ToList(); }
            } catch {
               res = null;
            }
         return res;
      }
      /// <summary>Возвращает запись о пользователе по id</summary>
      /// <param name="uuid">id</param>
      /// <returns></returns>
      internal WalkMateDataContext.USERS_record UserByUUID(Guid uuid) {
         WalkMateDataContext.USERS_record res = null;

         lock (_conn)
            try {
               using (var db = new WalkMateDataContext(_conn)) { res = db.USERS.Single(item => item.UUID == uuid); }
            } catch {
               res = null;
            }
         return res;
      }
      /// <summary>Ассоциирует устройство с пользователем</summary>
      /// <param name="device">id устройства</param>
      /// <param name="user">id пользователя</param>
      internal void AssignDevice(Guid device, Guid user) {
         lock (_conn)
         using (var mgr = new WalkMateDataContext(_conn)) {
            // Clears this user from every other device first, so the user ends up bound only to
            // the given device. Both changes are saved in one SubmitChanges.
            foreach (var item in mgr.DEVICES.Where(item => item.USER_UUID == user)) item.USER_UUID = null;
            var d = mgr.DEVICES.Single(item => item.UUID == device);
            d.USER_UUID = user;
            mgr.SubmitChanges();
         }
      }
      /// <summary>Возвращает весь список портов</summary>
      /// <returns></returns>
      internal List<WalkMateDataContext.PORTS_record> GetPorts() {
         List<WalkMateDataContext.PORTS_record> res = null;
         lock (_conn)
            try {
               // Returns null on failure, not an empty list.
               using (var db = new WalkMateDataContext(_conn)) { res = db.PORTS.AsEnumerable().ToList(); }
            } catch {
               res = null;
            }
         return res;
      }
      /// <summary>Добавляет новый порт в БД</summary>
      /// <param name="name">Название порта</param>
      internal void AddPort(String name) {
         lock (_conn)
         using (var mgr = new WalkMateDataContext(_conn)) {
            var item = new WalkMateDataContext.PORTS_record();
            item.PORT = name;
            mgr.PORTS.InsertOnSubmit(item);
            mgr.SubmitChanges();

         }
      }
      /// <summary>Удаляет порт из БД</summary>
      /// <param name="name">Название удаляемого порта</param>
      internal void RemovePort(String name) {
         lock (_conn)
         using (var mgr = new WalkMateDataContext(_conn)) {
            // Deletes every port with this name. If none match, nothing changes.
            mgr.PORTS.DeleteAllOnSubmit(mgr.PORTS.Where(item => item.PORT == name));
            mgr.SubmitChanges();
         }
      }
      /// <summary>Добавляет устройство в базу данных</summary>
      /// <param name="number">Его номер</param>
      /// <param name="name">Его имя</param>
      /// <returns>UUID вставленного устройства</returns>
      internal Guid AddDevice(Int32 number, String name) {
         lock (_conn)
         using (var mgr = new WalkMateDataContext(_conn)) {
            var item = new WalkMateDataContext.DEVICES_record();
            item.NUMBER = number;
            item.NAME = name;
            mgr.DEVICES.InsertOnSubmit(item);
            mgr.SubmitChanges();
            // The UUID is read only after SubmitChanges, which writes back any database-generated
            // column values.
            return item.UUID;
         }
      }
      /// <summary>Возвращает список подключённых к приложению устройств</summary>
      /// <returns></returns>
      internal List<WalkMateDataContext.DEVICES_record> GetDevices() {
         List<WalkMateDataContext.DEVICES_record> res = null;
         lock (_conn)
            try {
               // Returns null on failure, not an empty list.
               using (var db = new WalkMateDataContext(_conn)) { res = db.DEVICES.AsEnumerable().ToList(); }
            } catch {
               res = null;
            }
         return res;
      }

   }
}
