/*
 * Sends XML commands through ServiceFixture.Client sessions, mostly logged in as admin, and checks
 * both the replies and the rows the service's database then holds. Every reply carries a status
 * element; Ok asserts that it is true and returns the reply, so calls can be chained. Fresh Guids
 * and random numbers keep rows apart, because the tests of the "service" collection share one
 * service and database.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace WalkMate.Tests
{
    /// <summary>The data commands of a client session, over TLS, against the service's database.</summary>
    [Collection("service")]
    public class DataCommandTests
    {
        ServiceFixture _f;

        public DataCommandTests(ServiceFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// The password is passed already hashed through ServiceFixture.Hash, or empty.
        /// </summary>
        static XElement User(Guid uuid, string login, string password, bool admin)
        {
            return new XElement("userup", new XElement("user",
                new XElement("uuid", uuid), new XElement("firstname", "Иван"), new XElement("middlename", "Петрович"),
                new XElement("lastname", "Сидоров"), new XElement("is_admin", admin), new XElement("login", login),
                new XElement("password", password)));
        }

        /// <summary>
        /// Dates are sent in round-trip ("o") format. A null what adds no element.
        /// </summary>
        static XElement Range(string name, DateTime from, DateTime till, XElement what = null)
        {
            return new XElement(name, what, new XElement("from", from.ToString("o")), new XElement("till", till.ToString("o")));
        }

        static XElement Ok(XElement reply)
        {
            Assert.True(bool.Parse(reply.Element("status").Value), reply.ToString());
            return reply;
        }

        [Fact]
        public void UsersAreAddedUpdatedListedAndDeleted()
        {
            Guid u = Guid.NewGuid();
            using (var c = new ServiceFixture.Client("admin", "admin"))
            {
                // A login of two spaces is accepted and stored as a null LOGIN.
                Ok(c.Command(User(u, "  ", ServiceFixture.Hash("1"), false)));
                Assert.Null(_f.Service._db.UserByUUID(u).LOGIN);
                // The same uuid updates the user rather than adding a second one.
                Ok(c.Command(User(u, "ivanov" + u.ToString("N").Substring(0, 6), ServiceFixture.Hash("secret"), false)));
                XElement listed = c.Command(new XElement("getusers")).Elements("user").Single(x => x.Element("uuid").Value == u.ToString());
                Assert.StartsWith("ivanov", listed.Element("login").Value);
                // Listings never reveal the password; it comes back empty.
                Assert.Equal("", listed.Element("password").Value);
                // Edited without a password, the user keeps the stored one.
                Ok(c.Command(User(u, listed.Element("login").Value, "", false)));

                Guid d = _f.Service._db.AddDevice(100 + new Random().Next(100000), "Жезл пользователя");
                // The password is the hash of the user's own "secret", not the admin's.
                Ok(c.Command(new XElement("devassign", new XElement("device", d), new XElement("user", u), new XElement("password", ServiceFixture.Hash("secret")))));
                Assert.Equal(u, _f.Service._db.UserUUIDForDevice(d));
                Assert.Equal(d.ToString(), c.Command(new XElement("getdevs")).Elements("device").Single(x => x.Element("uuid").Value == d.ToString()).Element("uuid").Value);
                // A window of one minute either side of now catches the assignment just logged.
                var devevts = c.Command(Range("getdevevts", DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1), new XElement("device", new XElement("uuid", d))));
                Assert.Equal("Жезл передан сотруднику", devevts.Element("device_events").Elements("event").Single().Element("type").Value);
                var usrevts = c.Command(Range("getusrevts", DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1), new XElement("user", new XElement("uuid", u))));
                // The user is shown as last name followed by initials.
                Assert.Equal("Сидоров И. П.", usrevts.Element("user_events").Elements("event").Single().Element("user").Value);

                // Deleting the user also clears the device's assignment, but the device's event
                // stays: exactly one remains.
                Ok(c.Command(new XElement("userdel", new XElement("user", u))));
                Assert.Null(_f.Service._db.UserByUUID(u));
                Assert.Null(_f.Service._db.UserUUIDForDevice(d));
                Assert.Single(c.Command(Range("getdevevts", DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1), new XElement("device", new XElement("uuid", d))))
                    .Element("device_events").Elements("event"));
            }
        }

        [Fact]
        public void RefusalsAnswerStatusFalse()
        {
            Guid u = Guid.NewGuid();
            string login = "guard" + u.ToString("N").Substring(0, 6);
            using (var c = new ServiceFixture.Client("admin", "admin"))
            {
                Ok(c.Command(User(u, login, ServiceFixture.Hash("guard"), false)));
                Guid d = _f.Service._db.AddDevice(200000 + new Random().Next(100000), "Чужой");
                // Compared with the message of a freshly built exception, so the expected text
                // follows the runtime's language.
                var wrong = c.Command(new XElement("devassign", new XElement("device", d), new XElement("user", u), new XElement("password", ServiceFixture.Hash("x"))));
                Assert.Equal("false", wrong.Element("status").Value);
                Assert.Equal(new UnauthorizedAccessException().Message, wrong.Element("exception").Value);
                // For a user that doesn't exist, the reply carries the ArgumentNullException
                // message.
                var unknown = c.Command(new XElement("devassign", new XElement("device", d), new XElement("user", Guid.NewGuid()), new XElement("password", "")));
                Assert.Equal(new ArgumentNullException().Message, unknown.Element("exception").Value);
                // An unknown command is answered with status false, and the session goes on.
                Assert.Equal("false", c.Command(new XElement("nosuchcommand")).Element("status").Value);
                // A stray acknowledgement for an ack that was never issued gets no reply, and the
                // next command is still answered.
                c.Socket.Send(new XElement("ea", 12345));
                Assert.Equal("true", c.Command(new XElement("getdevs")).Element("status").Value);
            }
            using (var g = new ServiceFixture.Client(login, "guard"))
            {
                // The login reply itself says whether the user is an admin.
                Assert.Equal("false", g.Reply.Element("admin").Value);
                Assert.True(g.Command(new XElement("getusers")).Elements("user").All(x => x.Element("password").Value == ""));
                // A non-admin session may list users, but it is refused a sector delete.
                Assert.Equal("false", g.Command(new XElement("sectordel", new XElement("sector", Guid.NewGuid()))).Element("status").Value);
            }
        }

        [Fact]
        public void RoutesSectorsAndTheirEvents()
        {
            Guid r = Guid.NewGuid(), p1 = Guid.NewGuid(), p2 = Guid.NewGuid(), s = Guid.NewGuid();
            // Keys above 3000000000 exceed the int range. k2 follows k1.
            uint k1 = 3000000000u + (uint)new Random().Next(1000000), k2 = k1 + 1;
            // Builds a vertex row of route r with y = x + 1 and an optional checkpoint.
            Func<Guid, int, int, Guid?, XElement> rts = (sector, n, x, cp) => new XElement("rts",
                new XElement("sector_uuid", sector), new XElement("route_uuid", r), new XElement("vertex_number", n),
                new XElement("x", x), new XElement("y", x + 1), new XElement("checkpoint_uuid", cp));
            using (var c = new ServiceFixture.Client("admin", "admin"))
            {
                Ok(c.Command(new XElement("sectorup", new XElement("uuid", s), new XElement("name", "Склад"),
                    new XElement("image", Convert.ToBase64String(new byte[] { 1, 2, 3 })), new XElement("image_scale_factor", 1.5))));
                // to_next and deviation are tick counts: 600000000 ticks is 60 s and 3000000000 is
                // 300 s. An empty element stands for no value.
                Ok(c.Command(new XElement("routeup", new XElement("uuid", r), new XElement("name", "Обход"), new XElement("loop", true),
                    new XElement("checkpoint", new XElement("uuid", p1), new XElement("name", "Ворота"), new XElement("key_number", k1)),
                    new XElement("checkpoint", new XElement("uuid", p2), new XElement("name", "Склад"), new XElement("key_number", k2)),
                    new XElement("ctr", new XElement("checkpoint_uuid", p1), new XElement("route_uuid", r), new XElement("sequence_number", 0),
                        new XElement("to_next", 600000000L), new XElement("deviation", "")),
                    new XElement("ctr", new XElement("checkpoint_uuid", p2), new XElement("route_uuid", r), new XElement("sequence_number", 1),
                        new XElement("to_next", ""), new XElement("deviation", 3000000000L)),
                    rts(s, 0, 10, p1), rts(s, 1, 20, null))));
                // Sector saved again: name and vertices replaced.
                Ok(c.Command(new XElement("sectorup", new XElement("uuid", s), new XElement("name", "Склад 2"),
                    new XElement("image", Convert.ToBase64String(new byte[] { 0, 255, 7 })), new XElement("image_scale_factor", 2), rts(s, 0, 30, p1), rts(s, 1, 40, p2), rts(s, 2, 50, null))));

                // The map comes inside routemapdata.
                XElement map = Ok(c.Command(new XElement("getmap"))).Element("routemapdata");
                XElement sector = map.Elements("sector").Single(x => x.Element("uuid").Value == s.ToString());
                Assert.Equal("Склад 2", sector.Element("name").Value);
                Assert.Equal("2", sector.Element("image_scale_factor").Value);
                Assert.Equal(new byte[] { 0, 255, 7 }, Convert.FromBase64String(sector.Element("image").Value));
                // The second upload replaced the sector's vertices: the rows at x 10 and 20 are
                // gone.
                Assert.Equal(new[] { "30", "40", "50" }, map.Elements("rts").Where(x => x.Element("sector_uuid").Value == s.ToString()).Select(x => x.Element("x").Value));
                Assert.Equal(k1.ToString(), map.Elements("checkpoint").Single(x => x.Element("uuid").Value == p1.ToString()).Element("key_number").Value);
                Assert.Equal("true", map.Elements("route").Single(x => x.Element("uuid").Value == r.ToString()).Element("loop").Value);
                // An empty to_next survives the round trip as "".
                Assert.Equal(new[] { "600000000", "" }, map.Elements("ctr").Where(x => x.Element("route_uuid").Value == r.ToString()).Select(x => x.Element("to_next").Value));

                XElement route = Ok(c.Command(new XElement("getcheckroutes"))).Element("checkroutes").Elements("route").Single(x => x.Element("uuid").Value == r.ToString());
                Assert.Equal(new[] { "Ворота", "Склад" }, route.Elements("checkpoint").Select(x => x.Element("name").Value));

                // Three days back, so the query window holds only these events. They are written
                // out of time order.
                DateTime t = DateTime.UtcNow.AddDays(-3);
                _f.Service._db.PutEvent(t, 1, 1, p2, null, null, null);
                _f.Service._db.PutEvent(t.AddMinutes(-1), 1, 2, p1, null, null, null);
                _f.Service._db.PutEvent(t.AddMinutes(1), 7, 3, p1, null, null, null);
                XElement passes = Ok(c.Command(Range("getrouteevts", t.AddHours(-1), t.AddHours(1), new XElement("route", new XElement("uuid", r))))).Element("route_events");
                // Route events come back in time order: p1 at t − 1 min, then p2 at t. The third
                // event, on p1 with a different second argument, is not among them, yet all three
                // are system events.
                Assert.Equal(new[] { p1.ToString(), p2.ToString() }, passes.Elements("event").Select(x => x.Element("checkpoint").Value));
                // Compared in UTC to the millisecond, since the reply's datetime may carry an
                // offset.
                Assert.Equal(t.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), DateTime.Parse(passes.Elements("event").First().Element("datetime").Value).ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ"));
                XElement all = Ok(c.Command(Range("getevents", t.AddHours(-1), t.AddHours(1)))).Element("system_events");
                Assert.Equal(3, all.Elements("event").Count());
                // A window with no events gives an empty system_events.
                Assert.Empty(c.Command(Range("getevents", t.AddDays(-10), t.AddDays(-9))).Element("system_events").Elements());

                Ok(c.Command(new XElement("routedel", new XElement("route", r))));
                Ok(c.Command(new XElement("sectordel", new XElement("sector", s))));
                map = Ok(c.Command(new XElement("getmap"))).Element("routemapdata");
                Assert.DoesNotContain(map.Elements("route"), x => x.Element("uuid").Value == r.ToString());
                Assert.DoesNotContain(map.Elements("sector"), x => x.Element("uuid").Value == s.ToString());
                // Deleting the route removed its vertex rows as well.
                Assert.DoesNotContain(map.Elements("rts"), x => x.Element("route_uuid").Value == r.ToString());
            }
        }
    }
}
