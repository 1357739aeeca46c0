/*
 * Builds XML reports from the database. One method lists a user's events within a time range, and
 * the other lists every route with its ordered checkpoints. Both lock the shared _conn and open a
 * new WalkMateDataContext on it for the length of the query, so these reports never run at the
 * same time as other code that locks the same object. Query rows are projected into anonymous
 * objects and materialized with ToList. Each row then becomes a child element of a root element,
 * which is returned.
 */
using System;
using System.Linq;
using System.Data;
using System.Xml.Linq;
using System.ServiceProcess;
using System.Xml.XPath;

namespace WalkMateService
{
    public sealed partial class DatabaseEngine
        : SolutionCommons.LoggedClass,
          IDisposable
    {
        #region Consuming actual events
        /// <summary>
        /// Obtain an xml representation of the events of a user within a time range.
        /// </summary>
        /// <param name="guid">The user's uuid.</param>
        /// <param name="fr">Start of the time range.</param>
        /// <param name="to">End of the time range.</param>
        /// <returns>A user_events element with one event element per event.</returns>
        internal XElement GetUserEvents(Guid guid, DateTime fr, DateTime to)
        {
            // If no event matches, this root is still returned, just with no children.
            XElement eltrackevents = new XElement("user_events");

            // Holding the lock while the context is alive keeps other users of _conn from
            // interleaving their commands with this query.
            lock (_conn)
            {
                // Open a data context
                using (WalkMateDataContext walkMateDb = new WalkMateDataContext(_conn))
                {
                    // Get the events

                        (from evt in walkMateDb.SYSTEM_EVENTS where evt.DATETIME.CompareTo(fr) >= 0 && evt.DATETIME.CompareTo(to) <= 0 && evt.USER_UUID == guid orderby evt.DATETIME select new
                         { UUID = evt.UUID,
                             DATETIME = new DateTime(evt.DATETIME.Year, evt.DATETIME.Month, evt.DATETIME.Day, evt.DATETIME.Hour, evt.DATETIME.Minute, evt.DATETIME.Second, evt.DATETIME.Millisecond, DateTimeKind.Utc),
                             TYPE = (evt.TYPE == null) ? null : evt.TYPE.TITLE,
                             STATE = (evt.STATE == null) ? null : evt.STATE.TITLE,
                             CHECKPOINT = (evt.CHECKPOINT == null) ? null : evt.CHECKPOINT.NAME,
                             DEVICE = (evt.DEVICE == null) ? null : evt.DEVICE.NAME,
                             USER = (evt.USER == null) ? null : FormatNameFromUserEntity(evt.USER),
                             MISC_INFO = evt.MISC_INFO }
                             ).ToList().ForEach(it =>
                        {
                            // DATETIME was rebuilt from its parts with DateTimeKind.Utc, so
                            // XElement writes it with a trailing Z. Any ticks below the
                            // millisecond are dropped. A null TYPE, STATE, CHECKPOINT, DEVICE or
                            // USER title turns into an empty element rather than a missing one.
                            XElement eltrackevent =
                                new XElement("event",
                                    new XElement("uuid", it.UUID),
                                    new XElement("datetime", it.DATETIME),
                                    new XElement("type", it.TYPE),
                                    new XElement("state", it.STATE),
                                    new XElement("checkpoint", it.CHECKPOINT),
                                    new XElement("device", it.DEVICE),
                                    new XElement("user", it.USER),
                                    new XElement("misc_info", it.MISC_INFO)
                                )
                                ;

                        // Events are appended in ascending DATETIME order. Both range bounds are
                        // inclusive: an event stamped exactly at fr or at to is included.
                        eltrackevents.Add(eltrackevent);
                    });

                }
            }
            // The root is filled inside the lock but returned after it is released. The caller
            // owns the element.
            return eltrackevents;
        }
        #endregion

        #region Consuming checkpointed routes with actual checkpoints
        /// <summary>
        /// Returns a checkroutes element holding one route element per row of ROUTES, sorted by
        /// NAME, with each route's checkpoints nested inside it.
        /// </summary>
        internal XElement GetCheckpointedRoutes()
        {
            XElement xeroutes = new XElement("checkroutes");

            lock (_conn)
            {
                using (WalkMateDataContext walkMateDb = new WalkMateDataContext(_conn))
                {
                    // For each route, a separate checkpoint query runs while the route enumeration
                    // is still open.
                    foreach (var rr in walkMateDb.ROUTES.OrderBy(item => item.NAME))
                    {
                        XElement xeroute = new XElement("route",
                            new XElement("uuid", rr.UUID),
                            new XElement("name", rr.NAME),
                            new XElement("loop", rr.LOOP));

                        (from ctr in walkMateDb.CHECKPOINTS_TO_ROUTES
                            where ctr.ROUTE_UUID == rr.UUID
                            orderby ctr.SEQUENCE_NUMBER
                            select new
                            {
                                // The projection reads the checkpoint's UUID and NAME through the
                                // CHECKPOINTS_TO_ROUTES link row, and takes TO_NEXT and DEVIATION
                                // from the link itself.
                                SEQUENCE_NUMBER = ctr.SEQUENCE_NUMBER,
                                UUID = ctr.CHECKPOINT.UUID,
                                NAME = ctr.CHECKPOINT.NAME,
                                TO_NEXT = ctr.TO_NEXT,
                                DEVIATION = ctr.DEVIATION
                            }
                            ).ToList().ForEach(it =>
                            {
                                // Checkpoints are added in SEQUENCE_NUMBER order. A route with no
                                // linked checkpoints keeps only its uuid, name and loop children.
                                XElement xecheckpoint =
                                    new XElement("checkpoint",
                                            new XElement("sequence_number", it.SEQUENCE_NUMBER),
                                            new XElement("uuid", it.UUID),
                                            new XElement("name", it.NAME),
                                            new XElement("to_next", it.TO_NEXT),
                                            new XElement("deviation", it.DEVIATION)
                                    );

                                xeroute.Add(xecheckpoint);
                            });

                        // The route is attached only after all its checkpoints have been added to
                        // it.
                        xeroutes.Add(xeroute);
                    }

                }
            }
            return xeroutes;
        }
        #endregion
    }
}
