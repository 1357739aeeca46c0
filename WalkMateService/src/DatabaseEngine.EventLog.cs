/*
 * Reads the service's event journal for a period and renders it as XML for clients. The internal
 * methods choose which events by a filter expression, and GetEvents runs a single LINQ to SQL
 * query over SYSTEM_EVENTS, replacing type, state, checkpoint, device and user references with
 * readable names. The file also declares LINQ to SQL mappings for event types, event states and
 * ports, and adds columns and associations to the route vertex records, which link to a sector and
 * to an optional checkpoint.
 */
using System;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using SolutionCommons;

namespace WalkMateService
{
    public sealed partial class DatabaseEngine : LoggedClass, IDisposable
    {
        /// <summary>Возвращает события службы за период</summary>
        internal XElement GetSystemEvents(DateTime fr, DateTime to)
        {
            // The filter accepts every event, so only the period limits the result.
            return GetEvents("system_events", fr, to, evt => true);
        }

        /// <summary>Возвращает события устройства за период</summary>
        internal XElement GetDeviceEvents(Guid device, DateTime fr, DateTime to)
        {
            // Keeps only events whose DEVICE_UUID equals the given device.
            return GetEvents("device_events", fr, to, evt => evt.DEVICE_UUID == device);
        }

        /// <summary>
        /// Собирает события за период (включая границы), старые первыми, в элемент root так же, как
        /// GetUserEvents.
        /// </summary>
        private XElement GetEvents(String root, DateTime fr, DateTime to, Expression<Func<WalkMateDataContext.SYSTEM_EVENTS_record, Boolean>> filter)
        {
            XElement result = new XElement(root);
            // The lock on the shared _conn keeps two queries from using the connection at once;
            // each call opens its own WalkMateDataContext over it and disposes it before the lock
            // is released.
            lock (_conn)
                using (WalkMateDataContext db = new WalkMateDataContext(_conn))
                {
                    // The filter is an Expression rather than a delegate, so LINQ to SQL can turn
                    // it into SQL together with the period and the ordering. The projection turns
                    // a missing type, state, checkpoint, device or user into null, and
                    // FormatNameFromUserEntity, a local method, is applied to each row as it is
                    // read. ToList runs the whole query while the lock and the context are still
                    // held.
                    var qry = db.SYSTEM_EVENTS.Where(filter)
                        .Where(evt => evt.DATETIME.CompareTo(fr) >= 0 && evt.DATETIME.CompareTo(to) <= 0)
                        .OrderBy(evt => evt.DATETIME)
                        .Select(evt => new
                        {
                            UUID = evt.UUID,
                            DATETIME = evt.DATETIME,
                            TYPE = (evt.TYPE == null) ? null : evt.TYPE.TITLE,
                            STATE = (evt.STATE == null) ? null : evt.STATE.TITLE,
                            CHECKPOINT = (evt.CHECKPOINT == null) ? null : evt.CHECKPOINT.NAME,
                            DEVICE = (evt.DEVICE == null) ? null : evt.DEVICE.NAME,
                            USER = (evt.USER == null) ? null : FormatNameFromUserEntity(evt.USER),
                            MISC_INFO = evt.MISC_INFO
                        }).ToList();
                    // A null value gives an empty element, for example <device /> for an event
                    // without a device, so every event element has the same eight children in the
                    // same order.
                    foreach (var it in qry)
                        result.Add(new XElement("event",
                            new XElement("uuid", it.UUID),
                            new XElement("datetime", DateTime.SpecifyKind(it.DATETIME, DateTimeKind.Utc)),
                            new XElement("type", it.TYPE),
                            new XElement("state", it.STATE),
                            new XElement("checkpoint", it.CHECKPOINT),
                            new XElement("device", it.DEVICE),
                            new XElement("user", it.USER),
                            new XElement("misc_info", it.MISC_INFO)));
                }
            // When no event falls in the period the result is the bare root element.
            return result;
        }

        internal partial class WalkMateDataContext : DataContext
        {
            /// <summary>
            /// Maps EVENT_TYPES as an integer ID primary key and a title of up to 100 characters;
            /// NewRecord builds one row, for example NewRecord(8, title) for the ClientLogon code
            /// of SystemEventType.
            /// </summary>
            [Table(Name = "EVENT_TYPES")]
            internal class EVENT_TYPES_record
            {
                internal static EVENT_TYPES_record NewRecord(int id, string title)
                {
                    return new EVENT_TYPES_record() { ID = id, TITLE = title };
                }

                internal static readonly string[] InitCommands = new string[] { };

                private int _ID;
                [global::System.Data.Linq.Mapping.Column(Storage = "_ID", IsPrimaryKey = true, CanBeNull = false)]
                internal int ID
                {
                    get { return _ID; }
                    set { if ((_ID != value)) { _ID = value; } }
                }

                private string _TITLE;
                [global::System.Data.Linq.Mapping.Column(Storage = "_TITLE", DbType = "nvarchar(100)")]
                internal string TITLE
                {
                    get { return _TITLE; }
                    set { if ((_TITLE != value)) { _TITLE = value; } }
                }
            }

            /// <summary>
            /// Maps EVENT_STATES the same way as EVENT_TYPES; SystemEventLevel gives 1, 5 and 7 as
            /// its state codes.
            /// </summary>
            [Table(Name = "EVENT_STATES")]
            internal class EVENT_STATES_record
            {
                internal static EVENT_STATES_record NewRecord(int id, string title)
                {
                    return new EVENT_STATES_record() { ID = id, TITLE = title };
                }

                internal static readonly string[] InitCommands = new string[] { };

                private int _ID;
                [global::System.Data.Linq.Mapping.Column(Storage = "_ID", IsPrimaryKey = true, CanBeNull = false)]
                internal int ID
                {
                    get { return _ID; }
                    set { if ((_ID != value)) { _ID = value; } }
                }

                private string _TITLE;
                [global::System.Data.Linq.Mapping.Column(Storage = "_TITLE", DbType = "nvarchar(100)")]
                internal string TITLE
                {
                    get { return _TITLE; }
                    set { if ((_TITLE != value)) { _TITLE = value; } }
                }
            }

            /// <summary>
            /// Maps PORTS as a single column: the port name, up to 100 characters, is the primary
            /// key, so a port can appear only once.
            /// </summary>
            [Table(Name = "PORTS")]
            internal class PORTS_record
            {
                internal static readonly string[] InitCommands = new string[] { };

                private string _PORT;
                [global::System.Data.Linq.Mapping.Column(Storage = "_PORT", DbType = "nvarchar(100) NOT NULL", IsPrimaryKey = true, CanBeNull = false)]
                internal string PORT
                {
                    get { return _PORT; }
                    set { if ((_PORT != value)) { _PORT = value; } }
                }
            }

            internal partial class ROUTES_TO_SECTORS_record
            {
                internal static readonly string[] InitCommands = new string[] { };

                /// <summary>
                /// Read-only association: the sector comes from _SECTOR.Entity, the SECTORS row
                /// whose UUID equals this row's SECTOR_UUID.
                /// </summary>
                [global::System.Data.Linq.Mapping.Association(Storage = "_SECTOR", ThisKey = "SECTOR_UUID", OtherKey = "UUID", IsForeignKey = true)]
                internal SECTORS_record SECTOR
                {
                    get { return _SECTOR.Entity; }
                }

                /// <summary>
                /// VERTEX_NUMBER is flagged as a primary key column and cannot be null; X and Y
                /// below give the vertex position as integers.
                /// </summary>
                [global::System.Data.Linq.Mapping.Column(Storage = "_VERTEX_NUMBER", IsPrimaryKey = true, CanBeNull = false)]
                internal int VERTEX_NUMBER
                {
                    get { return _VERTEX_NUMBER; }
                    set { if ((_VERTEX_NUMBER != value)) { _VERTEX_NUMBER = value; } }
                }

                [global::System.Data.Linq.Mapping.Column(Storage = "_X", CanBeNull = false)]
                internal int X
                {
                    get { return _X; }
                    set { if ((_X != value)) { _X = value; } }
                }

                [global::System.Data.Linq.Mapping.Column(Storage = "_Y", CanBeNull = false)]
                internal int Y
                {
                    get { return _Y; }
                    set { if ((_Y != value)) { _Y = value; } }
                }

                /// <summary>
                /// Nullable, so a vertex need not carry a checkpoint; the CHECKPOINT association
                /// below then has no row to load.
                /// </summary>
                [global::System.Data.Linq.Mapping.Column(Storage = "_CHECKPOINT_UUID")]
                internal Nullable<Guid> CHECKPOINT_UUID
                {
                    get { return _CHECKPOINT_UUID; }
                    set { if ((_CHECKPOINT_UUID != value)) { _CHECKPOINT_UUID = value; } }
                }

                /// <summary>
                /// Read-only link to the CHECKPOINTS row whose UUID equals CHECKPOINT_UUID.
                /// </summary>
                [global::System.Data.Linq.Mapping.Association(Storage = "_CHECKPOINT", ThisKey = "CHECKPOINT_UUID", OtherKey = "UUID", IsForeignKey = true)]
                internal CHECKPOINTS_record CHECKPOINT
                {
                    get { return _CHECKPOINT.Entity; }
                }
            }
        }
    }
}
