/*
 * Declares the LINQ to SQL entity classes nested in WalkMateDataContext, which map the service's
 * SQL Server Compact tables for events, devices, users, checkpoints, routes and sectors, along
 * with the context constructor and a method that seeds lookup rows and a first administrator. Each
 * record class keeps its values in private fields named by the Storage argument of its Column
 * attribute, which LINQ to SQL reads and writes directly. The property setters for every string
 * column except LOGIN_INDEX trim the value to the column length. Foreign keys are plain Guid or
 * int columns paired with EntityRef fields, and Association attributes tie each pair to the
 * referenced table's key. Each table class also carries InitCommands, SQL that adds defaults and
 * unique constraints to a table that already exists, while DeployStaticData inserts fixed rows
 * through the context and commits them with one SubmitChanges call.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Linq;
using SolutionCommons;

namespace WalkMateService
{
    public sealed partial class DatabaseEngine : LoggedClass, IDisposable
    {
        internal partial class WalkMateDataContext : DataContext
        {
            /// <summary>
            /// One attribute-based mapping source shared by every WalkMateDataContext instance; the
            /// constructor hands it to the DataContext base, so the model read from the Table,
            /// Column and Association attributes below is reused rather than rebuilt for each
            /// context.
            /// </summary>
            private static System.Data.Linq.Mapping.MappingSource _ms = new System.Data.Linq.Mapping.AttributeMappingSource();

            /// <summary>
            /// One row per logged event: a time, a required event type and state (int keys into
            /// EVENT_TYPES and EVENT_STATES), optional links to a checkpoint, a device and a user,
            /// and free text of up to 512 characters.
            /// </summary>
            [Table(Name = "SYSTEM_EVENTS")]
            internal class SYSTEM_EVENTS_record
            {
                /// <summary>
                /// The key is generated as soon as the object is constructed, so a record has a
                /// usable UUID before it is inserted; the NEWID() default added by InitCommands
                /// only fills rows inserted without a value.
                /// </summary>
                private Guid _UUID = Guid.NewGuid();
                /// <summary>
                /// IsPrimaryKey makes this the identity LINQ to SQL uses to track, update and
                /// delete the row; the DbType text describes the column as NOT NULL and as the
                /// table's ROWGUIDCOL.
                /// </summary>
                [global::System.Data.Linq.Mapping.Column(Storage = "_UUID", DbType = "uniqueidentifier ROWGUIDCOL NOT NULL", IsPrimaryKey = true, CanBeNull = false)]
                internal Guid UUID
                {
                    get { return _UUID; }
                    // The compare-then-assign setters raise no change notification, so they act
                    // like plain assignments, and LINQ to SQL finds changes by comparing against
                    // the original values it captured when the row was loaded.
                    set { if ((_UUID != value)) { _UUID = value; } }
                }

                /// <summary>
                /// Starts as the current UTC time at construction; NewRecord overwrites it with the
                /// caller's time, so what is stored is whatever kind of time the caller passes.
                /// </summary>
                private DateTime _DATETIME = DateTime.UtcNow;
                [global::System.Data.Linq.Mapping.Column(Storage = "_DATETIME", CanBeNull = false)]
                internal DateTime DATETIME
                {
                    get { return _DATETIME; }
                    set { if ((_DATETIME != value)) { _DATETIME = value; } }
                }

                /// <summary>
                /// Builds an unsaved event that the caller still has to queue with InsertOnSubmit
                /// and commit with SubmitChanges. Passing null for checkpoint, device or user
                /// leaves that foreign key NULL, and misc goes through the MISC_INFO setter, so a
                /// 600-character text is stored as its first 512 characters.
                /// </summary>
                internal static SYSTEM_EVENTS_record NewRecord(DateTime time, int type, int state, Nullable<Guid> checkpoint, Nullable<Guid> device, Nullable<Guid> user, string misc)
                {
                    return new SYSTEM_EVENTS_record()
                    {
                        DATETIME = time,
                        TYPE_ID = type,
                        STATE_ID = state,
                        CHECKPOINT_UUID = checkpoint,
                        DEVICE_UUID = device,
                        USER_UUID = user,
                        MISC_INFO = misc
                    };
                }

                /// <summary>
                /// SQL to run against an existing SYSTEM_EVENTS table: it adds database defaults
                /// for UUID and DATETIME so rows inserted by plain SQL still get a key and a time.
                /// The constraint names are fixed, so running the statements a second time on the
                /// same table fails because the constraints already exist.
                /// </summary>
                internal static readonly string[] InitCommands = new string[] {
                    "ALTER TABLE SYSTEM_EVENTS ADD CONSTRAINT DF_SYSTEM_EVENTS_UUID DEFAULT (NEWID()) FOR UUID",
                    "ALTER TABLE SYSTEM_EVENTS ADD CONSTRAINT DF_SYSTEM_EVENTS_DATETIME DEFAULT (GETDATE()) FOR DATETIME",
                };

                /// <summary>
                /// Required event type code; it is the foreign key that the TYPE association
                /// follows to EVENT_TYPES.ID, and it must be one of the codes DeployStaticData
                /// inserts.
                /// </summary>
                private int _TYPE_ID;
                [global::System.Data.Linq.Mapping.Column(Storage = "_TYPE_ID", CanBeNull = false)]
                internal int TYPE_ID
                {
                    get { return _TYPE_ID; }
                    set { if ((_TYPE_ID != value)) { _TYPE_ID = value; } }
                }

                /// <summary>
                /// Filled by LINQ to SQL from TYPE_ID when the record belongs to a context; TYPE
                /// has only a getter, so the link is changed by setting TYPE_ID, and on a record
                /// built with new it returns null.
                /// </summary>
                private EntityRef<EVENT_TYPES_record> _TYPE;
                [global::System.Data.Linq.Mapping.Association(Storage = "_TYPE", ThisKey = "TYPE_ID", OtherKey = "ID", IsForeignKey = true)]
                internal EVENT_TYPES_record TYPE
                {
                    get { return _TYPE.Entity; }
                }

                /// <summary>
                /// Required event state code, followed by the STATE association to EVENT_STATES.ID.
                /// </summary>
                private int _STATE_ID;
                [global::System.Data.Linq.Mapping.Column(Storage = "_STATE_ID", CanBeNull = false)]
                internal int STATE_ID
                {
                    get { return _STATE_ID; }
                    set { if ((_STATE_ID != value)) { _STATE_ID = value; } }
                }

                private EntityRef<EVENT_STATES_record> _STATE;
                [global::System.Data.Linq.Mapping.Association(Storage = "_STATE", ThisKey = "STATE_ID", OtherKey = "ID", IsForeignKey = true)]
                internal EVENT_STATES_record STATE
                {
                    // Like TYPE, this is read-only; change STATE_ID to point the event at another
                    // state.
                    get { return _STATE.Entity; }
                }

                /// <summary>
                /// Optional checkpoint link; null is written as a NULL column, and CHECKPOINT then
                /// yields no entity.
                /// </summary>
                private Nullable<Guid> _CHECKPOINT_UUID;
                [global::System.Data.Linq.Mapping.Column(Storage = "_CHECKPOINT_UUID")]
                internal Nullable<Guid> CHECKPOINT_UUID
                {
                    get { return _CHECKPOINT_UUID; }
                    set { if ((_CHECKPOINT_UUID != value)) { _CHECKPOINT_UUID = value; } }
                }

                private EntityRef<CHECKPOINTS_record> _CHECKPOINT;
                [global::System.Data.Linq.Mapping.Association(Storage = "_CHECKPOINT", ThisKey = "CHECKPOINT_UUID", OtherKey = "UUID", IsForeignKey = true)]
                internal CHECKPOINTS_record CHECKPOINT
                {
                    // Resolves CHECKPOINT_UUID against CHECKPOINTS.UUID; it returns null when the
                    // id is null.
                    get { return _CHECKPOINT.Entity; }
                }

                /// <summary>
                /// Optional device link, resolved by DEVICE against DEVICES.UUID.
                /// </summary>
                private Nullable<Guid> _DEVICE_UUID;
                [global::System.Data.Linq.Mapping.Column(Storage = "_DEVICE_UUID")]
                internal Nullable<Guid> DEVICE_UUID
                {
                    get { return _DEVICE_UUID; }
                    set { if ((_DEVICE_UUID != value)) { _DEVICE_UUID = value; } }
                }

                private EntityRef<DEVICES_record> _DEVICE;
                [global::System.Data.Linq.Mapping.Association(Storage = "_DEVICE", ThisKey = "DEVICE_UUID", OtherKey = "UUID", IsForeignKey = true)]
                internal DEVICES_record DEVICE
                {
                    get { return _DEVICE.Entity; }
                }

                /// <summary>
                /// Optional user link, resolved by USER against USERS.UUID.
                /// </summary>
                private Nullable<Guid> _USER_UUID;
                [global::System.Data.Linq.Mapping.Column(Storage = "_USER_UUID")]
                internal Nullable<Guid> USER_UUID
                {
                    get { return _USER_UUID; }
                    set { if ((_USER_UUID != value)) { _USER_UUID = value; } }
                }

                private EntityRef<USERS_record> _USER;
                [global::System.Data.Linq.Mapping.Association(Storage = "_USER", ThisKey = "USER_UUID", OtherKey = "UUID", IsForeignKey = true)]
                internal USERS_record USER
                {
                    get { return _USER.Entity; }
                }

                private string _MISC_INFO;
                /// <summary>
                /// nvarchar(512) is matched by the setter, which keeps at most 512 characters so an
                /// insert never exceeds the column; null is stored unchanged.
                /// </summary>
                [global::System.Data.Linq.Mapping.Column(Storage = "_MISC_INFO", DbType = "nvarchar(512)")]
                internal string MISC_INFO
                {
                    get { return _MISC_INFO; }
                    // A 512-character string passes unchanged, while a 513-character one loses its
                    // last character before the comparison with the current value.
                    set { var val = ((value != null) && (value.Length > 512)) ? value.Substring(0, 512) : value; if ((_MISC_INFO != val)) { _MISC_INFO = val; } }
                }
            }

            /// <summary>
            /// A device row: a NUMBER that InitCommands makes unique, a name of up to 50
            /// characters, an optional owning user, and the time the device was last initialised.
            /// </summary>
            [Table(Name = "DEVICES")]
            internal class DEVICES_record
            {
                private Guid _UUID = Guid.NewGuid();
                [global::System.Data.Linq.Mapping.Column(Storage = "_UUID", DbType = "uniqueidentifier ROWGUIDCOL NOT NULL", IsPrimaryKey = true, CanBeNull = false)]
                internal Guid UUID
                {
                    get { return _UUID; }
                    set { if ((_UUID != value)) { _UUID = value; } }
                }

                /// <summary>
                /// Adds a NEWID() default for UUID and a unique constraint on NUMBER; once these
                /// are applied, saving a second device with the same NUMBER makes SubmitChanges
                /// throw.
                /// </summary>
                internal static readonly string[] InitCommands = new string[] {
                    "ALTER TABLE DEVICES ADD CONSTRAINT DF_DEVICES_UUID DEFAULT (NEWID()) FOR UUID",
                    "ALTER TABLE DEVICES ADD CONSTRAINT IX_DEVICES UNIQUE NONCLUSTERED (NUMBER)",
                };

                private int _NUMBER;
                [global::System.Data.Linq.Mapping.Column(Storage = "_NUMBER")]
                internal int NUMBER
                {
                    get { return _NUMBER; }
                    set { if ((_NUMBER != value)) { _NUMBER = value; } }
                }

                private string _NAME;
                [global::System.Data.Linq.Mapping.Column(Storage = "_NAME", DbType = "nvarchar(50)")]
                internal string NAME
                {
                    get { return _NAME; }
                    // Names longer than 50 characters are cut to their first 50, matching
                    // nvarchar(50).
                    set { var val = ((value != null) && (value.Length > 50)) ? value.Substring(0, 50) : value; if ((_NAME != val)) { _NAME = val; } }
                }

                /// <summary>
                /// Optional owner; USER resolves it to the USERS row whose UUID matches, or to
                /// null.
                /// </summary>
                private Nullable<Guid> _USER_UUID;
                [global::System.Data.Linq.Mapping.Column(Storage = "_USER_UUID")]
                internal Nullable<Guid> USER_UUID
                {
                    get { return _USER_UUID; }
                    set { if ((_USER_UUID != value)) { _USER_UUID = value; } }
                }

                private EntityRef<USERS_record> _USER;
                [global::System.Data.Linq.Mapping.Association(Storage = "_USER", ThisKey = "USER_UUID", OtherKey = "UUID", IsForeignKey = true)]
                internal USERS_record USER
                {
                    get { return _USER.Entity; }
                }

                /// <summary>
                /// Nullable, so a device that has never been initialised stores NULL and the getter
                /// returns null.
                /// </summary>
                private Nullable<DateTime> _LAST_INIT;
                [global::System.Data.Linq.Mapping.Column(Storage = "_LAST_INIT")]
                internal Nullable<DateTime> LAST_INIT
                {
                    // Returns the same ticks marked as UTC, without shifting the clock value: a
                    // stored 10:00 is read back as 10:00 UTC, so writers have to store UTC times
                    // for the result to be correct.
                    get { return (null == _LAST_INIT) ? null : new Nullable<DateTime>(new DateTime(_LAST_INIT.Value.Ticks, DateTimeKind.Utc)); }
                    // Nullable DateTime equality ignores Kind, so assigning a value with the same
                    // ticks but a different Kind leaves the field as it was.
                    set { if ((_LAST_INIT != value)) { _LAST_INIT = value; } }
                }
            }

            /// <summary>
            /// A user account: three name parts, a login, a password string, an admin flag, and
            /// LOGIN_INDEX, a non-null key derived from the login that InitCommands makes unique.
            /// </summary>
            [Table(Name = "USERS")]
            internal class USERS_record
            {
                private Guid _UUID = Guid.NewGuid();
                [global::System.Data.Linq.Mapping.Column(Storage = "_UUID", DbType = "uniqueidentifier ROWGUIDCOL NOT NULL", IsPrimaryKey = true, CanBeNull = false)]
                internal Guid UUID
                {
                    get { return _UUID; }
                    set { if ((_UUID != value)) { _UUID = value; } }
                }

                /// <summary>
                /// Builds an unsaved user, with every string passed through the trimming setters.
                /// The order matters: LOGIN must be set before LOGIN_INDEX is derived from it, and
                /// UUID is already generated by the field initializer.
                /// </summary>
                internal static USERS_record NewRecord(string fn, string mn, string ln, string login, string password, bool isadmin)
                {
                    USERS_record r = new USERS_record();
                    r.FIRST_NAME = fn;
                    r.MIDDLE_NAME = mn;
                    r.LAST_NAME = ln;
                    // LOGIN is cut to 50 characters by its setter, and LOGIN_INDEX below takes the
                    // cut value, so it fits its nvarchar(50) NOT NULL column.
                    r.LOGIN = login;
                    // A null or empty login falls back to the record's own UUID text, which
                    // differs for each record, so many users without a login can coexist under the
                    // unique constraint; a login of "admin" gives LOGIN_INDEX "admin". A Guid's
                    // default string form is 36 characters, which fits nvarchar(50).
                    r.LOGIN_INDEX = string.IsNullOrEmpty(r.LOGIN) ? r.UUID.ToString() : r.LOGIN;
                    // Stored as the given string, apart from the 50-character cut in the setter;
                    // nothing else is done to it here.
                    r.PASSWORD = password;
                    r.IS_ADMIN = isadmin;
                    return r;
                }

                /// <summary>
                /// Adds a UUID default, an IS_ADMIN default of 0 (false) and the unique constraint
                /// on LOGIN_INDEX. Because logins are cut to 50 characters first, two logins that
                /// share their first 50 characters produce the same LOGIN_INDEX, and the second
                /// insert fails.
                /// </summary>
                internal static readonly string[] InitCommands = new string[] {
                    "ALTER TABLE USERS ADD CONSTRAINT DF_USERS_UUID DEFAULT (NEWID()) FOR UUID",
                    "ALTER TABLE USERS ADD CONSTRAINT DF_USERS_IS_ADMIN DEFAULT (0) FOR IS_ADMIN",
                    "ALTER TABLE USERS ADD CONSTRAINT IX_USERS UNIQUE NONCLUSTERED (LOGIN_INDEX)",
                };

                /// <summary>
                /// CanBeNull = false; a record built with new starts as a non-admin until IS_ADMIN
                /// is set.
                /// </summary>
                private bool _IS_ADMIN;
                [global::System.Data.Linq.Mapping.Column(Storage = "_IS_ADMIN", CanBeNull = false)]
                internal bool IS_ADMIN
                {
                    get { return _IS_ADMIN; }
                    set { if ((_IS_ADMIN != value)) { _IS_ADMIN = value; } }
                }

                /// <summary>
                /// This setter and the other name-part setters keep at most 50 characters and store
                /// null unchanged.
                /// </summary>
                private string _FIRST_NAME;
                [global::System.Data.Linq.Mapping.Column(Storage = "_FIRST_NAME", DbType = "nvarchar(50)")]
                internal string FIRST_NAME
                {
                    get { return _FIRST_NAME; }
                    set { var val = ((value != null) && (value.Length > 50)) ? value.Substring(0, 50) : value; if ((_FIRST_NAME != val)) { _FIRST_NAME = val; } }
                }

                private string _MIDDLE_NAME;
                [global::System.Data.Linq.Mapping.Column(Storage = "_MIDDLE_NAME", DbType = "nvarchar(50)")]
                internal string MIDDLE_NAME
                {
                    get { return _MIDDLE_NAME; }
                    set { var val = ((value != null) && (value.Length > 50)) ? value.Substring(0, 50) : value; if ((_MIDDLE_NAME != val)) { _MIDDLE_NAME = val; } }
                }

                private string _LAST_NAME;
                [global::System.Data.Linq.Mapping.Column(Storage = "_LAST_NAME", DbType = "nvarchar(50)")]
                internal string LAST_NAME
                {
                    get { return _LAST_NAME; }
                    set { var val = ((value != null) && (value.Length > 50)) ? value.Substring(0, 50) : value; if ((_LAST_NAME != val)) { _LAST_NAME = val; } }
                }

                private string _LOGIN;
                [global::System.Data.Linq.Mapping.Column(Storage = "_LOGIN", DbType = "nvarchar(50)")]
                internal string LOGIN
                {
                    get { return _LOGIN; }
                    set { var val = ((value != null) && (value.Length > 50)) ? value.Substring(0, 50) : value; if ((_LOGIN != val)) { _LOGIN = val; } }
                }

                private string _LOGIN_INDEX;
                /// <summary>
                /// NOT NULL in the database and CanBeNull = false here, yet unlike the other
                /// strings its setter does not trim, so any code that sets it other than NewRecord
                /// must keep it non-null and within 50 characters itself.
                /// </summary>
                [global::System.Data.Linq.Mapping.Column(Storage = "_LOGIN_INDEX", Expression = "", DbType = "nvarchar(50) NOT NULL", CanBeNull = false)]
                internal string LOGIN_INDEX
                {
                    get { return _LOGIN_INDEX; }
                    set { if ((_LOGIN_INDEX != value)) { _LOGIN_INDEX = value; } }
                }

                private string _PASSWORD;
                [global::System.Data.Linq.Mapping.Column(Storage = "_PASSWORD", DbType = "nvarchar(50)")]
                internal string PASSWORD
                {
                    get { return _PASSWORD; }
                    set { var val = ((value != null) && (value.Length > 50)) ? value.Substring(0, 50) : value; if ((_PASSWORD != val)) { _PASSWORD = val; } }
                }
            }

            /// <summary>
            /// A checkpoint identified both by UUID and by a KEY_NUMBER that InitCommands makes
            /// unique, plus a display name of up to 50 characters.
            /// </summary>
            [Table(Name = "CHECKPOINTS")]
            internal class CHECKPOINTS_record
            {
                private Guid _UUID = Guid.NewGuid();
                [global::System.Data.Linq.Mapping.Column(Storage = "_UUID", DbType = "uniqueidentifier ROWGUIDCOL NOT NULL", IsPrimaryKey = true, CanBeNull = false)]
                internal Guid UUID
                {
                    get { return _UUID; }
                    set { if ((_UUID != value)) { _UUID = value; } }
                }

                /// <summary>
                /// Unlike the other factories, it takes the UUID from the caller and replaces the
                /// one generated at construction, so a caller that already holds an identifier can
                /// insert the checkpoint under that key.
                /// </summary>
                internal static CHECKPOINTS_record NewRecord(Guid uuid, string name, uint keynumber)
                {
                    return new CHECKPOINTS_record() { UUID = uuid, NAME = name, KEY_NUMBER = keynumber };
                }

                /// <summary>
                /// Adds a UUID default and a unique constraint on KEY_NUMBER; once these are
                /// applied, two checkpoints with key number 5 cannot both be saved.
                /// </summary>
                internal static readonly string[] InitCommands = new string[] {
                    "ALTER TABLE CHECKPOINTS ADD CONSTRAINT DF_CHECKPOINTS_UUID DEFAULT (NEWID()) FOR UUID",
                    "ALTER TABLE CHECKPOINTS ADD CONSTRAINT IX_CHECKPOINTS UNIQUE NONCLUSTERED (KEY_NUMBER)",
                };

                private uint _KEY_NUMBER;
                [global::System.Data.Linq.Mapping.Column(Storage = "_KEY_NUMBER", CanBeNull = false)]
                internal uint KEY_NUMBER
                {
                    get { return _KEY_NUMBER; }
                    set { if ((_KEY_NUMBER != value)) { _KEY_NUMBER = value; } }
                }

                /// <summary>
                /// Display name, cut to 50 characters by the setter.
                /// </summary>
                private string _NAME;
                [global::System.Data.Linq.Mapping.Column(Storage = "_NAME", DbType = "nvarchar(50)")]
                internal string NAME
                {
                    get { return _NAME; }
                    set { var val = ((value != null) && (value.Length > 50)) ? value.Substring(0, 50) : value; if ((_NAME != val)) { _NAME = val; } }
                }
            }

            /// <summary>
            /// A named route with a required LOOP flag; the checkpoints on a route and their order
            /// are kept in CHECKPOINTS_TO_ROUTES.
            /// </summary>
            [Table(Name = "ROUTES")]
            internal class ROUTES_record
            {
                /// <summary>
                /// The LOOP default of 0 matches the false that a new C# object starts with, so
                /// rows inserted by plain SQL and through this class agree.
                /// </summary>
                internal static readonly string[] InitCommands = new string[] {
                    "ALTER TABLE ROUTES ADD CONSTRAINT DF_ROUTES_UUID DEFAULT (NEWID()) FOR UUID",
                    "ALTER TABLE ROUTES ADD CONSTRAINT DF_ROUTES_LOOP DEFAULT 0 FOR LOOP",
                };

                /// <summary>
                /// Generated at construction like the other UUID keys; CHECKPOINTS_TO_ROUTES and
                /// ROUTES_TO_SECTORS refer to it.
                /// </summary>
                private Guid _UUID = Guid.NewGuid();
                [global::System.Data.Linq.Mapping.Column(Storage = "_UUID", DbType = "uniqueidentifier ROWGUIDCOL NOT NULL", IsPrimaryKey = true, CanBeNull = false)]
                internal Guid UUID
                {
                    get { return _UUID; }
                    set { if ((_UUID != value)) { _UUID = value; } }
                }

                private bool _LOOP;
                [global::System.Data.Linq.Mapping.Column(Storage = "_LOOP", CanBeNull = false)]
                public bool LOOP
                {
                    get { return _LOOP; }
                    set { if ((_LOOP != value)) { _LOOP = value; } }
                }

                private string _NAME;
                [global::System.Data.Linq.Mapping.Column(Storage = "_NAME", DbType = "nvarchar(50)")]
                internal string NAME
                {
                    get { return _NAME; }
                    set { var val = ((value != null) && (value.Length > 50)) ? value.Substring(0, 50) : value; if ((_NAME != val)) { _NAME = val; } }
                }
            }

            /// <summary>
            /// Link table placing checkpoints on routes. Its key is the three columns
            /// CHECKPOINT_UUID, ROUTE_UUID and SEQUENCE_NUMBER, so one checkpoint may appear on a
            /// route more than once with different sequence numbers: (A, R, 1) and (A, R, 4) can
            /// coexist, but a second (A, R, 1) cannot be saved.
            /// </summary>
            [Table(Name = "CHECKPOINTS_TO_ROUTES")]
            internal class CHECKPOINTS_TO_ROUTES_record
            {
                /// <summary>
                /// Builds an unsaved link row; next and d map to nullable bigint columns, so
                /// passing null stores NULL.
                /// </summary>
                internal static CHECKPOINTS_TO_ROUTES_record NewRecord(Guid cp, Guid route, int sn, Nullable<long> next, Nullable<long> d)
                {
                    return new CHECKPOINTS_TO_ROUTES_record() { CHECKPOINT_UUID = cp, ROUTE_UUID = route, SEQUENCE_NUMBER = sn, TO_NEXT = next, DEVIATION = d };
                }

                /// <summary>
                /// Empty, so nothing is executed for this table: it has no UUID column that needs a
                /// NEWID() default.
                /// </summary>
                internal static readonly string[] InitCommands = new string[] { };

                private Guid _CHECKPOINT_UUID;
                [global::System.Data.Linq.Mapping.Column(Storage = "_CHECKPOINT_UUID", IsPrimaryKey = true, CanBeNull = false)]
                internal Guid CHECKPOINT_UUID
                {
                    get { return _CHECKPOINT_UUID; }
                    set { if ((_CHECKPOINT_UUID != value)) { _CHECKPOINT_UUID = value; } }
                }

                private EntityRef<CHECKPOINTS_record> _CHECKPOINT;
                [global::System.Data.Linq.Mapping.Association(Storage = "_CHECKPOINT", ThisKey = "CHECKPOINT_UUID", OtherKey = "UUID", IsForeignKey = true)]
                internal CHECKPOINTS_record CHECKPOINT
                {
                    get { return _CHECKPOINT.Entity; }
                }

                private Guid _ROUTE_UUID;
                [global::System.Data.Linq.Mapping.Column(Storage = "_ROUTE_UUID", IsPrimaryKey = true, CanBeNull = false)]
                internal Guid ROUTE_UUID
                {
                    get { return _ROUTE_UUID; }
                    set { if ((_ROUTE_UUID != value)) { _ROUTE_UUID = value; } }
                }

                private EntityRef<ROUTES_record> _ROUTE;
                [global::System.Data.Linq.Mapping.Association(Storage = "_ROUTE", ThisKey = "ROUTE_UUID", OtherKey = "UUID", IsForeignKey = true)]
                internal ROUTES_record ROUTE
                {
                    get { return _ROUTE.Entity; }
                }

                /// <summary>
                /// Third part of the key; nothing here requires the numbers on a route to be
                /// consecutive or to start at any particular value.
                /// </summary>
                private int _SEQUENCE_NUMBER;
                [global::System.Data.Linq.Mapping.Column(Storage = "_SEQUENCE_NUMBER", IsPrimaryKey = true, CanBeNull = false)]
                internal int SEQUENCE_NUMBER
                {
                    get { return _SEQUENCE_NUMBER; }
                    set { if ((_SEQUENCE_NUMBER != value)) { _SEQUENCE_NUMBER = value; } }
                }

                /// <summary>
                /// Optional 64-bit value; the bigint NULL type lets a row leave it out.
                /// </summary>
                private Nullable<long> _TO_NEXT;
                [global::System.Data.Linq.Mapping.Column(Storage = "_TO_NEXT", DbType = "bigint NULL")]
                internal Nullable<long> TO_NEXT
                {
                    get { return _TO_NEXT; }
                    set { if ((_TO_NEXT != value)) { _TO_NEXT = value; } }
                }

                /// <summary>
                /// Optional 64-bit value, stored as NULL when it is null.
                /// </summary>
                private Nullable<long> _DEVIATION;
                [global::System.Data.Linq.Mapping.Column(Storage = "_DEVIATION", DbType = "bigint NULL")]
                internal Nullable<long> DEVIATION
                {
                    get { return _DEVIATION; }
                    set { if ((_DEVIATION != value)) { _DEVIATION = value; } }
                }
            }

            /// <summary>
            /// A named sector with an optional image and a scale factor stored alongside it.
            /// </summary>
            [Table(Name = "SECTORS")]
            internal class SECTORS_record
            {
                private Guid _UUID = Guid.NewGuid();
                [global::System.Data.Linq.Mapping.Column(Storage = "_UUID", DbType = "uniqueidentifier ROWGUIDCOL NOT NULL", IsPrimaryKey = true, CanBeNull = false)]
                internal Guid UUID
                {
                    get { return _UUID; }
                    set { if ((_UUID != value)) { _UUID = value; } }
                }

                internal static readonly string[] InitCommands = new string[] {
                    "ALTER TABLE SECTORS ADD CONSTRAINT DF_SECTORS_UUID DEFAULT (NEWID()) FOR UUID",
                };

                private string _NAME;
                [global::System.Data.Linq.Mapping.Column(Storage = "_NAME", DbType = "nvarchar(50)")]
                internal string NAME
                {
                    get { return _NAME; }
                    set { var val = ((value != null) && (value.Length > 50)) ? value.Substring(0, 50) : value; if ((_NAME != val)) { _NAME = val; } }
                }

                private double _IMAGE_SCALE_FACTOR;
                [global::System.Data.Linq.Mapping.Column(Storage = "_IMAGE_SCALE_FACTOR", DbType = "float NULL")]
                internal double IMAGE_SCALE_FACTOR
                {
                    get { return _IMAGE_SCALE_FACTOR; }
                    set { if ((_IMAGE_SCALE_FACTOR != value)) { _IMAGE_SCALE_FACTOR = value; } }
                }

                private byte[] _IMAGE;
                /// <summary>
                /// UpdateCheck.Never leaves the image out of the WHERE clause that LINQ to SQL
                /// builds for optimistic concurrency on update and delete, so a conflict is
                /// detected only through the other columns.
                /// </summary>
                [global::System.Data.Linq.Mapping.Column(Storage = "_IMAGE", DbType = "image NULL", UpdateCheck = UpdateCheck.Never)]
                internal byte[] IMAGE
                {
                    get { return _IMAGE; }
                    // Compares contents rather than references: assigning null over null, or an
                    // array with the same bytes as the current one, keeps the existing array,
                    // while a different length or any differing byte replaces it. The null checks
                    // come first because SequenceEqual throws on a null argument.
                    set { if (((_IMAGE == null) != (value == null)) || ((_IMAGE != null) && (value != null) && !System.Linq.Enumerable.SequenceEqual(_IMAGE, value))) { _IMAGE = value; } }
                }
            }

            [Table(Name = "ROUTES_TO_SECTORS")]
            internal partial class ROUTES_TO_SECTORS_record
            {
                /// <summary>
                /// ROUTE_UUID and SECTOR_UUID together form the key, so any route and sector pair
                /// can appear in at most one row.
                /// </summary>
                private Guid _ROUTE_UUID;
                [global::System.Data.Linq.Mapping.Column(Storage = "_ROUTE_UUID", IsPrimaryKey = true, CanBeNull = false)]
                internal Guid ROUTE_UUID
                {
                    get { return _ROUTE_UUID; }
                    set { if ((_ROUTE_UUID != value)) { _ROUTE_UUID = value; } }
                }

                private EntityRef<ROUTES_record> _ROUTE;
                [global::System.Data.Linq.Mapping.Association(Storage = "_ROUTE", ThisKey = "ROUTE_UUID", OtherKey = "UUID", IsForeignKey = true)]
                internal ROUTES_record ROUTE
                {
                    get { return _ROUTE.Entity; }
                }

                private Guid _SECTOR_UUID;
                /// <summary>
                /// Second key part; it names the SECTORS row that is paired with the route.
                /// </summary>
                [global::System.Data.Linq.Mapping.Column(Storage = "_SECTOR_UUID", IsPrimaryKey = true, CanBeNull = false)]
                internal Guid SECTOR_UUID
                {
                    get { return _SECTOR_UUID; }
                    set { if ((_SECTOR_UUID != value)) { _SECTOR_UUID = value; } }
                }

                private EntityRef<SECTORS_record> _SECTOR;

                private int _VERTEX_NUMBER;

                private int _X;

                private int _Y;

                private Nullable<Guid> _CHECKPOINT_UUID;

                private EntityRef<CHECKPOINTS_record> _CHECKPOINT;
            }

            /// <summary>
            /// Builds a context over the given connection using the shared mapping source, so the
            /// table properties and queries of this instance run on that connection.
            /// </summary>
            internal WalkMateDataContext(System.Data.IDbConnection conn) :
                base(conn, _ms)
            {
            }

            /// <summary>
            /// Seeds the lookup tables and a first administrator into an empty database. Each row
            /// is queued with InsertOnSubmit, and nothing reaches the database until the final
            /// SubmitChanges. On a database that already holds these rows, the call fails once
            /// IX_USERS is applied, because the LOGIN_INDEX "admin" would appear twice.
            /// </summary>
            internal void DeployStaticData()
            {
                // Event type codes 0 to 13 and their display names; SYSTEM_EVENTS_record.TYPE_ID
                // refers to these ids, so the type passed to its NewRecord must be one of them.
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(0, "Неизвестное событие"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(1, "Пройдена контрольная точка"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(2, "Загружен маршрут"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(3, "Загружены события"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(4, "Подключён жезл"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(5, "Инициализирован жезл"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(6, "Отключён жезл"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(7, "Нарушение режима работы"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(8, "Вход оператора"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(9, "Выход оператора"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(10, "Ошибка инициализации"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(11, "Зарегистрирован жезл"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(12, "Изменён номер жезла"));
                EVENT_TYPES.InsertOnSubmit(EVENT_TYPES_record.NewRecord(13, "Жезл передан сотруднику"));

                // Event state codes 0 to 9 and their display names, referred to by
                // SYSTEM_EVENTS_record.STATE_ID.
                EVENT_STATES.InsertOnSubmit(EVENT_STATES_record.NewRecord(0, "Неизвестное состояние"));
                EVENT_STATES.InsertOnSubmit(EVENT_STATES_record.NewRecord(1, "Норма"));
                EVENT_STATES.InsertOnSubmit(EVENT_STATES_record.NewRecord(2, "Батарея жезла разряжена"));
                EVENT_STATES.InsertOnSubmit(EVENT_STATES_record.NewRecord(3, "Вскрытие корпуса жезла"));
                EVENT_STATES.InsertOnSubmit(EVENT_STATES_record.NewRecord(4, "Чужая инициализация"));
                EVENT_STATES.InsertOnSubmit(EVENT_STATES_record.NewRecord(5, "Чужой жезл"));
                EVENT_STATES.InsertOnSubmit(EVENT_STATES_record.NewRecord(6, "Потеря связи с жезлом"));
                EVENT_STATES.InsertOnSubmit(EVENT_STATES_record.NewRecord(7, "Сеанс техобслуживания"));
                EVENT_STATES.InsertOnSubmit(EVENT_STATES_record.NewRecord(8, "Совпадение номеров жезлов"));
                EVENT_STATES.InsertOnSubmit(EVENT_STATES_record.NewRecord(9, "Неправильная лицензия"));

                // Creates the initial account with login "admin" and IS_ADMIN true; NewRecord
                // gives it a LOGIN_INDEX of "admin", and the password argument is stored as the
                // given string.
                USERS.InsertOnSubmit(USERS_record.NewRecord("Измените", "Это", "Имя", "admin", "jGl25bVBBBW96Qi9Te4V37Fnqchz/Eu4qB9vKrRIqRg=", true));

                // Sends the 25 queued inserts (14 event types, 10 states and 1 user) in one call;
                // LINQ to SQL wraps them in a transaction when none is open, so a failure leaves
                // none of them committed.
                SubmitChanges();
            }
        }
    }
}
