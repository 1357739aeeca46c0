/*
 * Applies uploads and deletions of sectors, routes and users to the database through LINQ to SQL
 * data contexts. Each method locks the shared _conn, opens a fresh WalkMateDataContext on it,
 * queues inserts, updates or deletions, and commits them with SubmitChanges before the context is
 * disposed. Upload methods read child elements of an XElement command and parse them with the
 * framework parsers. A missing element or a malformed value therefore throws, and any changes
 * already submitted stay in place. Deletions queue link rows before the parent row they point to.
 */
using System;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using SolutionCommons;

namespace WalkMateService
{
    public sealed partial class DatabaseEngine : LoggedClass, IDisposable
    {
        internal void DeleteSector(Guid sector)
        {
            // The lock serializes every use of the shared connection across threads, so two
            // requests never drive it at once.
            lock (_conn)
            using (var ctx = new WalkMateDataContext(_conn))
            {
                // The route links for this sector are queued for deletion together with the sector
                // row. An unknown UUID matches nothing, so the submit commits no change.
                ctx.ROUTES_TO_SECTORS.DeleteAllOnSubmit(ctx.ROUTES_TO_SECTORS.Where(item => item.SECTOR_UUID == sector));
                ctx.SECTORS.DeleteAllOnSubmit(ctx.SECTORS.Where(item => item.UUID == sector));
                ctx.SubmitChanges();
            }
        }

        internal void UploadRoute(XElement com)
        {
            lock (_conn)
            using (var ctx = new WalkMateDataContext(_conn))
            {
                // Checkpoints are upserted by UUID: an unknown one is inserted, and a known one
                // has its name and key number overwritten. SingleOrDefault throws if two rows
                // share the UUID.
                foreach (var checkpoint in com.Elements("checkpoint"))
                {
                    var item = ctx.CHECKPOINTS.SingleOrDefault(record => record.UUID == Guid.Parse(checkpoint.Element("uuid").Value));
                    if (item == null)
                        ctx.CHECKPOINTS.InsertOnSubmit(WalkMateDataContext.CHECKPOINTS_record.NewRecord(
                            Guid.Parse(checkpoint.Element("uuid").Value),
                            checkpoint.Element("name").Value,
                            uint.Parse(checkpoint.Element("key_number").Value)));
                    else
                    {
                        item.NAME = checkpoint.Element("name").Value;
                        item.KEY_NUMBER = uint.Parse(checkpoint.Element("key_number").Value);
                    }
                }

                // This commits the checkpoints before any route link that references them is
                // written.
                ctx.SubmitChanges();

                var route_uuid = Guid.Parse(com.Element("uuid").Value);
                var route_name = com.Element("name").Value;
                var route_loop = bool.Parse(com.Element("loop").Value);

                // The route is found or created, and a new record gets its UUID here. Name and
                // loop flag are then set the same way on either.
                var route_item = ctx.ROUTES.SingleOrDefault(item => item.UUID == route_uuid);
                if (route_item == null)
                {
                    route_item = new WalkMateDataContext.ROUTES_record();
                    route_item.UUID = route_uuid;
                    ctx.ROUTES.InsertOnSubmit(route_item);
                }

                route_item.NAME = route_name;
                route_item.LOOP = route_loop;

                // Delete Route-To_Checkpoints and Route_To_Sectors with the route UUID before uploading
                ctx.CHECKPOINTS_TO_ROUTES.DeleteAllOnSubmit(ctx.CHECKPOINTS_TO_ROUTES.Where(item => item.ROUTE_UUID == route_uuid));
                ctx.ROUTES_TO_SECTORS.DeleteAllOnSubmit(ctx.ROUTES_TO_SECTORS.Where(item => item.ROUTE_UUID == route_uuid));
                // The old links are committed as deleted before the replacement rows below are
                // queued.
                ctx.SubmitChanges();

                foreach (var ctr in com.Elements("ctr"))
                {
                    // A blank or whitespace to_next or deviation is stored as null. Otherwise it
                    // is parsed as a long, so "120" becomes 120.
                    var toNextText = ctr.Element("to_next").Value;
                    var toNext = default(long?);
                    if (!string.IsNullOrWhiteSpace(toNextText))
                        toNext = long.Parse(toNextText);
                    var deviationText = ctr.Element("deviation").Value;
                    var deviation = default(long?);
                    if (!string.IsNullOrWhiteSpace(deviationText))
                        deviation = long.Parse(deviationText);
                    // Each link takes its route UUID from its own route_uuid element, not from the
                    // route UUID read above.
                    var item = WalkMateDataContext.CHECKPOINTS_TO_ROUTES_record.NewRecord(
                        Guid.Parse(ctr.Element("checkpoint_uuid").Value),
                        Guid.Parse(ctr.Element("route_uuid").Value),
                        int.Parse(ctr.Element("sequence_number").Value),
                        toNext,
                        deviation);
                    ctx.CHECKPOINTS_TO_ROUTES.InsertOnSubmit(item);
                }

                // Each rts element becomes one numbered vertex with x and y coordinates on a
                // sector for a route.
                foreach (var vertex in com.Elements("rts"))
                {
                    var item = new WalkMateDataContext.ROUTES_TO_SECTORS_record();
                    item.SECTOR_UUID = Guid.Parse(vertex.Element("sector_uuid").Value);
                    item.ROUTE_UUID = Guid.Parse(vertex.Element("route_uuid").Value);
                    item.VERTEX_NUMBER = int.Parse(vertex.Element("vertex_number").Value);
                    item.X = int.Parse(vertex.Element("x").Value);
                    item.Y = int.Parse(vertex.Element("y").Value);
                    // A blank checkpoint_uuid leaves CHECKPOINT_UUID unset, so the vertex is tied
                    // to no checkpoint.
                    if (!string.IsNullOrWhiteSpace(vertex.Element("checkpoint_uuid").Value))
                    item.CHECKPOINT_UUID = Guid.Parse(vertex.Element("checkpoint_uuid").Value);
                    ctx.ROUTES_TO_SECTORS.InsertOnSubmit(item);
                }

                // Commits all the new checkpoint links and sector vertices in one batch.
                ctx.SubmitChanges();
            }
        }

        internal void DeleteRoute(Guid route)
        {
            lock (_conn)
            using (var ctx = new WalkMateDataContext(_conn))
            {
                // Both link tables for the route are cleared in the same submit as the route row
                // itself.
                ctx.ROUTES_TO_SECTORS.DeleteAllOnSubmit(ctx.ROUTES_TO_SECTORS.Where(item => item.ROUTE_UUID == route));
                ctx.CHECKPOINTS_TO_ROUTES.DeleteAllOnSubmit(ctx.CHECKPOINTS_TO_ROUTES.Where(item => item.ROUTE_UUID == route));
                ctx.ROUTES.DeleteAllOnSubmit(ctx.ROUTES.Where(item => item.UUID == route));
                ctx.SubmitChanges();
            }
        }

        internal void UploadUser(XElement com)
        {
            lock (_conn)
            using (var ctx = new WalkMateDataContext(_conn))
            {
                // Users are upserted by UUID. A new record is inserted empty and then filled by
                // the assignments below.
                var item = ctx.USERS.SingleOrDefault(record => record.UUID == Guid.Parse(com.Element("uuid").Value));

                if (item == null)
                {
                    item = new WalkMateDataContext.USERS_record();
                    ctx.USERS.InsertOnSubmit(item);
                }

                item.UUID = Guid.Parse(com.Element("uuid").Value);
                item.FIRST_NAME = com.Element("firstname").Value;
                item.MIDDLE_NAME = com.Element("middlename").Value;
                item.LAST_NAME = com.Element("lastname").Value;
                item.IS_ADMIN = bool.Parse(com.Element("is_admin").Value);
                var login = com.Element("login").Value;
                // A blank login is stored as null. LOGIN_INDEX then falls back to the UUID's
                // string form, so a user without a login still gets an index value that is unique
                // to that user.
                item.LOGIN = string.IsNullOrWhiteSpace(login) ? null : login;
                item.LOGIN_INDEX = string.IsNullOrEmpty(item.LOGIN) ? item.UUID.ToString() : item.LOGIN;
                // Stored passwords are not sent to clients, so an edit that brings none keeps the
                // stored one.
                if (item.PASSWORD == null || com.Element("password").Value != string.Empty)
                    item.PASSWORD = com.Element("password").Value;
                ctx.SubmitChanges();
            }
        }

        internal void DeleteUser(Guid user)
        {
            lock (_conn)
            using (var ctx = new WalkMateDataContext(_conn))
            {
                // Set UUID for user item to null in dependant database tables
                foreach (var item in ctx.SYSTEM_EVENTS.Where(item => item.USER_UUID == user)) item.USER_UUID = null;
                foreach (var item in ctx.DEVICES.Where(item => item.USER_UUID == user)) item.USER_UUID = null;
                
                // Delete user entry in USERS table
                ctx.USERS.DeleteAllOnSubmit(ctx.USERS.Where(item => item.UUID == user));
                // Nulling the references and deleting the user commit together, so events and
                // devices keep their rows but lose the link to the user.
                ctx.SubmitChanges();
            }
        }
    }
}
