/*
 * Stores and reads the route map held in the database. AddRoute turns an XML description of a
 * walked route into a route row, checkpoint rows and checkpoint-to-route link rows. UploadSector
 * inserts or updates a sector and replaces its route-to-sector vertex rows. GetRouteMapData writes
 * routes, checkpoints, sectors and both link tables back out as one XML element. Each method locks
 * the shared _conn and builds its own WalkMateDataContext on it, so work from these methods never
 * overlaps on that connection; checkpoints are matched by KEY_NUMBER and reused across routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlServerCe;
using System.Data.Linq;
using System.Data.Linq.SqlClient;
using System.Data.Linq.Mapping;
using System.Xml.Linq;
using System.ServiceProcess;
using SolutionCommons;
using System.Data;



namespace WalkMateService
{
    public sealed partial class DatabaseEngine : LoggedClass, IDisposable
	{
        /// <summary>
        /// Expects a name element and one or more pass elements, each with point, order and time.
        /// It returns the new route's UUID. With no passes, First() throws before anything is
        /// written.
        /// </summary>
        internal Guid AddRoute(XElement route)
		{
            // Create a new ROUTES_record
            WalkMateDataContext.ROUTES_record route_record = new WalkMateDataContext.ROUTES_record();
            route_record.NAME = route.Element("name").Value;

            // Sort the passes
            var passes = route.Elements("pass").OrderBy(item => int.Parse(item.Element("order").Value));

            // If the first point and the last point in this route are the same, then we'll mark it, loop
            if (passes.First().Element("point").Value == passes.Last().Element("point").Value &&
                passes.Count() > 1)
                route_record.LOOP = true;

			// Like the other methods, this one locks _conn while using the context.
			lock (_conn)
			using (WalkMateDataContext dc = new WalkMateDataContext(_conn))
			{
				// Go through the passes and insert checkpoint_records as needed
				List<WalkMateDataContext.CHECKPOINTS_record> inserted_checkpoint_records =
					new List<WalkMateDataContext.CHECKPOINTS_record>();
				List<WalkMateDataContext.CHECKPOINTS_TO_ROUTES_record> inserted_ctr_records =
					new List<WalkMateDataContext.CHECKPOINTS_TO_ROUTES_record>();

				// Example: passes at points 7, 12, 7 make a loop (three passes, same first and
				// last point). Only i = 0 and i = 1 are stored, and the pass at i = 1 takes its
				// time from the skipped closing pass.
				for (int i = 0; i < passes.Count(); i++)
				{
                    // A loop ends on its starting point, which is not stored a second time
                    if (route_record.LOOP && i == passes.Count() - 1)
                        continue;

                    XElement pass = passes.ElementAt(i);

                    // The point value is the checkpoint's KEY_NUMBER, parsed as unsigned, so a
                    // negative or non-numeric value throws.
                    uint key = uint.Parse(pass.Element("point").Value);
                    int order = int.Parse(pass.Element("order").Value);
                    long? time = null;
                    long? deviation = null;

                    // Time to the next pass is that pass's time minus this one's. Example:
                    // 10:00:00 then 10:05:00 gives 300 s, which is 3,000,000,000 ticks. The last
                    // pass has no successor, so its time stays null.
                    if (i < passes.Count() - 1)
                    {
                        DateTime t1 = DateTime.Parse(passes.ElementAt(i + 1).Element("time").Value);
                        DateTime t2 = DateTime.Parse(passes.ElementAt(i).Element("time").Value);
                        time = t1.Subtract(t2).Ticks;
                    }

                    // Only the pass with order 0 or below, normally the start, keeps a null
                    // deviation; every later pass gets the default.
                    if (order > 0)
                    {
                        deviation = CommonStatic.DefaultRouteDeviation.Ticks;
                    }
                                       

					// Do we already have a checkpoint record for this value?
					var checkpoint_record = dc.CHECKPOINTS.SingleOrDefault(item => item.KEY_NUMBER == key);
					// SingleOrDefault throws if the database already holds two checkpoints with
					// this key.
					if (checkpoint_record == null)
					{
						// Checks rows queued earlier in this call, so a point visited twice in one
						// route yields a single new checkpoint.
						checkpoint_record = inserted_checkpoint_records.FirstOrDefault(item => item.KEY_NUMBER == key);
						if (checkpoint_record == null)
						{
							// A new checkpoint is named after the route and its one-based
							// position, e.g. "Park - 3" for order 2. A reused checkpoint keeps the
							// name it got first.
							checkpoint_record = WalkMateDataContext.CHECKPOINTS_record.NewRecord(Guid.NewGuid(), String.Format("{0} - {1}", route_record.NAME, order + 1), key);
							inserted_checkpoint_records.Add(checkpoint_record);
						}

					}

					// One link row is added per stored pass, even when the checkpoint is reused,
					// so a revisited point appears at each of its sequence numbers.
					inserted_ctr_records.Add(WalkMateDataContext.CHECKPOINTS_TO_ROUTES_record.NewRecord(checkpoint_record.UUID, route_record.UUID, order, time, deviation)); 
				}

				// Done with the checkpoints, submit the new route and its checkpoint to route records
				dc.ROUTES.InsertOnSubmit(route_record);
				// The route, new checkpoints and link rows go into one SubmitChanges, so a parse
				// error inside the loop leaves nothing written.
				dc.CHECKPOINTS.InsertAllOnSubmit(inserted_checkpoint_records);
				dc.CHECKPOINTS_TO_ROUTES.InsertAllOnSubmit(inserted_ctr_records);
				dc.SubmitChanges();
			}

            // No check is made for an existing route with the same name; each call adds a new
            // route.
            return route_record.UUID;

		}

		/// <summary>
		/// Each query below is deferred and only runs in its foreach, which is why every loop stays
		/// inside the lock and the using block.
		/// </summary>
		internal XElement GetRouteMapData()
		{
			XElement output_xml = new XElement("routemapdata");

            lock (_conn)
            {
                using (WalkMateDataContext dc = new WalkMateDataContext(_conn))
                {
                    // Get all the routes in the DB sorted by the name of the course
                    var routes =
                        (from route in dc.ROUTES
                         orderby route.NAME, route.UUID
                         select route);

                    // Sort all the checkpoints by their name
                    var points =
                        from point in dc.CHECKPOINTS
                        orderby point.NAME
                        select point;

                    // Sort the sectors by their name
                    var sectors =
                        from sector in dc.SECTORS
                        orderby sector.NAME, sector.UUID
                        select sector;

                    // Get the CHECKPOINTS_TO_ROUTES pointers sorted by route uuid, then by sequence number
                    var ctrs =
                        from route in dc.ROUTES
                        join ptr in dc.CHECKPOINTS_TO_ROUTES on route.UUID equals ptr.ROUTE_UUID
                        orderby route.NAME, route.UUID, ptr.SEQUENCE_NUMBER
                        select ptr;


                    // Vertex rows are grouped by sector in the same name-then-UUID order as the
                    // sector elements, and within a sector by VERTEX_NUMBER.
                    var rtss = from sector in dc.SECTORS
                               join rts in dc.ROUTES_TO_SECTORS on sector.UUID equals rts.SECTOR_UUID
                               orderby sector.NAME, sector.UUID, rts.VERTEX_NUMBER
                               select rts;

                    // Go through the routes and points and place everyting in an XElement
                    foreach (var route in routes)
                    {
                        // Element order in the output is all routes, then checkpoints, sectors,
                        // ctr links and rts links. Checkpoints are ordered by name only, so ties
                        // have no fixed order.
                        output_xml.Add(new XElement("route",
                            new XElement("uuid", route.UUID),
                            new XElement("name", route.NAME),
                            new XElement("loop", route.LOOP)));
                    }

                    foreach (var point in points)
                    {
                        output_xml.Add(new XElement("checkpoint",
                            new XElement("uuid", point.UUID),
                            new XElement("name", point.NAME),
                            new XElement("key_number", point.KEY_NUMBER)));
                    }

                    foreach (var sector in sectors)
                    {
                        // A null IMAGE gives an empty image element. Otherwise the bytes are sent
                        // as Base64, which UploadSector decodes.
                        output_xml.Add(new XElement("sector",
                            new XElement("uuid", sector.UUID),
                            new XElement("name", sector.NAME),
                            new XElement("image", sector.IMAGE != null ? Convert.ToBase64String(sector.IMAGE) : null),
                            new XElement("image_scale_factor", sector.IMAGE_SCALE_FACTOR)));
                    }

                    // The join with ROUTES lets link rows follow the route ordering, each route's
                    // checkpoints listed in sequence order.
                    foreach (var ptr in ctrs)
                    {
                        output_xml.Add(new XElement("ctr",
                            new XElement("checkpoint_uuid", ptr.CHECKPOINT_UUID),
                            new XElement("route_uuid", ptr.ROUTE_UUID),
                            new XElement("sequence_number", ptr.SEQUENCE_NUMBER),
                            new XElement("to_next", ptr.TO_NEXT),
                            new XElement("deviation", ptr.DEVIATION)));
                    }

                    foreach (var rts in rtss)
                    {
                        output_xml.Add(new XElement("rts",
                            new XElement("route_uuid", rts.ROUTE_UUID),
                            new XElement("sector_uuid", rts.SECTOR_UUID),
                            new XElement("vertex_number", rts.VERTEX_NUMBER),
                            new XElement("x", rts.X),
                            new XElement("y", rts.Y),
                            new XElement("checkpoint_uuid", rts.CHECKPOINT_UUID)));
                    }
                }
            }

			return output_xml;
        }

        /// <summary>
        /// Takes a sector element with uuid, name, image, image_scale_factor and any number of rts
        /// children. An existing sector with that UUID is updated in place rather than duplicated.
        /// </summary>
        internal void UploadSector(XElement com)
        {
            lock (_conn)
            {
                using (WalkMateDataContext dc = new WalkMateDataContext(_conn))
                {
                    // Do a lookup on the sector first to see if its already there.
                    Guid id = Guid.Parse(com.Element("uuid").Value);
                    WalkMateDataContext.SECTORS_record sector_record =
                        dc.SECTORS.SingleOrDefault(item => item.UUID == id);

                    // A new sector is only queued here; it reaches the database with the first
                    // SubmitChanges below.
                    if (sector_record == null)
                    {
                        sector_record = new WalkMateDataContext.SECTORS_record();
                        sector_record.UUID = id;
                        dc.SECTORS.InsertOnSubmit(sector_record);
                    }
                    sector_record.NAME = com.Element("name").Value;
                    // An empty image element decodes to an empty byte array, not null.
                    sector_record.IMAGE = Convert.FromBase64String(com.Element("image").Value);
                    // Double.Parse uses the current culture, so the decimal separator must match
                    // the service's locale.
                    sector_record.IMAGE_SCALE_FACTOR = Double.Parse(com.Element("image_scale_factor").Value);

                    // We don't know which routes the sector is attached to, so just delete the old record
                    // that point to this sector
                    dc.ROUTES_TO_SECTORS.DeleteAllOnSubmit(dc.ROUTES_TO_SECTORS.Where(item => item.SECTOR_UUID == id));
                    // Committing the sector and the deletion of its old vertex rows happens before
                    // any new rows are queued. If a later rts element fails to parse, the sector
                    // stays saved with no vertex rows.
                    dc.SubmitChanges();
                    // Go through all the rtss elements and put them in the database
                    foreach (XElement item in com.Elements("rts"))
                    {
                        WalkMateDataContext.ROUTES_TO_SECTORS_record rts_record = new WalkMateDataContext.ROUTES_TO_SECTORS_record();
                        rts_record.SECTOR_UUID = id;
                        rts_record.ROUTE_UUID = Guid.Parse(item.Element("route_uuid").Value);
                        rts_record.VERTEX_NUMBER = int.Parse(item.Element("vertex_number").Value);
                        rts_record.X = int.Parse(item.Element("x").Value);
                        rts_record.Y = int.Parse(item.Element("y").Value);
                        // The checkpoint_uuid element must be present. A blank value leaves the
                        // vertex without a checkpoint.
                        if (!String.IsNullOrWhiteSpace(item.Element("checkpoint_uuid").Value))
                            rts_record.CHECKPOINT_UUID = Guid.Parse(item.Element("checkpoint_uuid").Value);

                        dc.ROUTES_TO_SECTORS.InsertOnSubmit(rts_record);
                    }
                    // All new vertex rows are written together in this second submit.
                    dc.SubmitChanges();
                }

            }
        }
	}
}
