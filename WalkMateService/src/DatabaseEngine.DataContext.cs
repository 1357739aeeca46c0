/*
 * Reads one route's events from the database as XML, and defines the LINQ to SQL data context that
 * exposes each table. GetRouteEvents locks the shared connection and opens a short-lived
 * WalkMateDataContext over it. It keeps SYSTEM_EVENTS rows of type 1 that fall in the time window
 * and whose checkpoint is linked to the route, then writes them in time order. For a new database,
 * InitializeDatabase creates the schema, then CompleteDatabase runs each table's init commands,
 * then DeployStaticData runs.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace WalkMateService
{
  public sealed partial class DatabaseEngine : SolutionCommons.LoggedClass, IDisposable
  {
    /// <summary>
    /// Both bounds are inclusive, because the CompareTo tests use &gt;= 0 and &lt;= 0. An event
    /// stamped exactly at fr or at to is kept. If no event matches, the method returns an empty
    /// route_events element.
    /// </summary>
    internal XElement GetRouteEvents(System.Guid guid, DateTime fr, DateTime to)
    {
      var result = new XElement("route_events");

      // Each context built here wraps the same _conn object, so the lock stops two threads from
      // using that connection at once.
      lock (_conn)
      {
        // The query below is deferred and only runs when the foreach enumerates it. That
        // enumeration must therefore stay inside this using block, before the context is disposed.
        using (var db = new WalkMateDataContext(_conn))
        {          
          // Get all events for specific route.
          // Route is defined by ROUTE_UUID in CHECKPOINTS_TO_ROUTES table.

          var qry = db.SYSTEM_EVENTS.Where(
              evt => ((evt.TYPE_ID == 1) &&
                      (evt.DATETIME.CompareTo(fr) >= 0) &&
                      (evt.DATETIME.CompareTo(to) <= 0) &&
                      db.CHECKPOINTS_TO_ROUTES.Where(item => item.ROUTE_UUID == guid).Any(item => item.CHECKPOINT_UUID == evt.CHECKPOINT_UUID))) 
                      .OrderBy(evt => evt.DATETIME).Select(evt => new
                                                                  {
                                                                    UUID          = evt.UUID,
                                                                    DATETIME      = new DateTime(evt.DATETIME.Year, evt.DATETIME.Month, evt.DATETIME.Day, evt.DATETIME.Hour, evt.DATETIME.Minute, evt.DATETIME.Second, evt.DATETIME.Millisecond, DateTimeKind.Utc),
                                                                    TYPE          = evt.TYPE     != null ? evt.TYPE.TITLE     : null,
                                                                    STATE         = evt.STATE    != null ? evt.STATE.TITLE    : null,
                                                                    CHECKPOINT    = evt.CHECKPOINT != null ? evt.CHECKPOINT.UUID : (System.Guid?)null,
                                                                    DEVICE        = evt.DEVICE   != null ? evt.DEVICE.NAME    : null,
                                                                    USER          = evt.USER     != null ? FormatNameFromUserEntity(evt.USER) : null,
                                                                    MISC_INFO     = evt.MISC_INFO                             
                                                                  } );

          // The database is queried at this point. DATETIME is rebuilt with DateTimeKind.Utc, so
          // XElement writes it in round-trip form with a trailing Z. A null TYPE, STATE,
          // CHECKPOINT, DEVICE or USER yields an empty element such as <type />, so every event
          // has the same eight children. FormatNameFromUserEntity is a local method in the final
          // projection, so LINQ to SQL runs it on the client after the rows are fetched.
          foreach (var item in qry)
            result.Add(new XElement("event",
                                    new XElement("uuid", item.UUID),
                                    new XElement("datetime", item.DATETIME),
                                    new XElement("type", item.TYPE),
                                    new XElement("state", item.STATE),
                                    new XElement("checkpoint", item.CHECKPOINT),
                                    new XElement("device", item.DEVICE),
                                    new XElement("user", item.USER),
                                    new XElement("misc_info", item.MISC_INFO)));
        }
      }

      return result;
    }

    /// <summary>
    /// Represents our database and its contents.
    /// </summary>
    [System.Data.Linq.Mapping.DatabaseAttribute()]
    internal partial class WalkMateDataContext : System.Data.Linq.DataContext
    {
      /// <summary>
      /// Each table property calls GetTable for its record type on every access. The returned Table
      /// is bound to this context instance.
      /// </summary>
      internal System.Data.Linq.Table<WalkMateService.DatabaseEngine.WalkMateDataContext.SYSTEM_EVENTS_record> SYSTEM_EVENTS
      {
        get
        {
          return this.GetTable<WalkMateService.DatabaseEngine.WalkMateDataContext.SYSTEM_EVENTS_record>();
        }
      }

      internal System.Data.Linq.Table<WalkMateService.DatabaseEngine.WalkMateDataContext.DEVICES_record> DEVICES
      {
        get
        {
          return this.GetTable<WalkMateService.DatabaseEngine.WalkMateDataContext.DEVICES_record>();
        }
      }

      internal System.Data.Linq.Table<WalkMateService.DatabaseEngine.WalkMateDataContext.USERS_record> USERS
      {
        get
        {
          return this.GetTable<WalkMateService.DatabaseEngine.WalkMateDataContext.USERS_record>();
        }
      }

      internal System.Data.Linq.Table<WalkMateService.DatabaseEngine.WalkMateDataContext.CHECKPOINTS_record> CHECKPOINTS
      {
        get
        {
          return this.GetTable<WalkMateService.DatabaseEngine.WalkMateDataContext.CHECKPOINTS_record>();
        }
      }

      internal System.Data.Linq.Table<WalkMateService.DatabaseEngine.WalkMateDataContext.ROUTES_record> ROUTES
      {
        get
        {
          return this.GetTable<WalkMateService.DatabaseEngine.WalkMateDataContext.ROUTES_record>();
        }
      }

      internal System.Data.Linq.Table<WalkMateService.DatabaseEngine.WalkMateDataContext.CHECKPOINTS_TO_ROUTES_record> CHECKPOINTS_TO_ROUTES
      {
        get
        {
          return this.GetTable<WalkMateService.DatabaseEngine.WalkMateDataContext.CHECKPOINTS_TO_ROUTES_record>();
        }
      }

      internal System.Data.Linq.Table<WalkMateService.DatabaseEngine.WalkMateDataContext.SECTORS_record> SECTORS
      {
        get
        {
          return this.GetTable<WalkMateService.DatabaseEngine.WalkMateDataContext.SECTORS_record>();
        }
      }

      internal System.Data.Linq.Table<WalkMateService.DatabaseEngine.WalkMateDataContext.ROUTES_TO_SECTORS_record> ROUTES_TO_SECTORS
      {
        get
        {
          return this.GetTable<WalkMateService.DatabaseEngine.WalkMateDataContext.ROUTES_TO_SECTORS_record>();
        }
      }

      internal System.Data.Linq.Table<WalkMateService.DatabaseEngine.WalkMateDataContext.EVENT_TYPES_record> EVENT_TYPES
      {
        get
        {
          return this.GetTable<WalkMateService.DatabaseEngine.WalkMateDataContext.EVENT_TYPES_record>();
        }
      }

      internal System.Data.Linq.Table<WalkMateService.DatabaseEngine.WalkMateDataContext.EVENT_STATES_record> EVENT_STATES
      {
        get
        {
          return this.GetTable<WalkMateService.DatabaseEngine.WalkMateDataContext.EVENT_STATES_record>();
        }
      }

      internal System.Data.Linq.Table<WalkMateService.DatabaseEngine.WalkMateDataContext.PORTS_record> PORTS
      {
        get
        {
          return this.GetTable<WalkMateService.DatabaseEngine.WalkMateDataContext.PORTS_record>();
        }
      }

      // Create and fill database with initial values
      internal void InitializeDatabase()
      {
        // CreateDatabase must run first, because both the init commands and the static data need
        // the tables to exist.
        this.CreateDatabase();
        this.CompleteDatabase();
        this.DeployStaticData();
      }

      /// <summary>
      /// Runs every mapped table's init commands. It finds each row type through Mapping.GetTables
      /// and reads that type's non-public static string array InitCommands by reflection. It then
      /// runs each string as a non-query. Each row type must declare this field: if it is missing,
      /// GetField returns null and the GetValue call throws. An empty array runs nothing for that
      /// table.
      /// </summary>
      internal void CompleteDatabase()
      {
        using ( var cmd = this.Connection.CreateCommand() )
        {
          foreach ( System.Data.Linq.Mapping.MetaTable meta_table in this.Mapping.GetTables() )
          {
            var t = meta_table.RowType.Type;
            // InitCommands is static, so GetValue ignores the object argument t.
            string[] code_txt = (string[])t.GetField("InitCommands", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(t);

            foreach (var c in code_txt)
            {
              // One command object is reused and only its text changes. Commands run in array
              // order, table by table, in the order Mapping.GetTables returns the tables.
              cmd.CommandText = c;

              cmd.ExecuteNonQuery();
            }
          }
        }
      }
    }

  }
}
