/*
 * Drives a wand through the device commands of client sessions after its port is given to the
 * service, whose licence check refuses the wand. It also calls the service's event processing
 * directly and checks the push of events to clients. A session selects the port with portselect;
 * devinfo, routeread, init, devreg and the other device commands then act on that wand. Pushed
 * events are awaited with Client.Event. The rows each command logs are checked through the
 * service's database, and device numbers are random so that tests sharing the service don't
 * collide.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using WalkMateService;
using Xunit;

namespace WalkMate.Tests
{
    /// <summary>The wand stand-in on a port the service keeps, with the licence refused.</summary>
    [Collection("service")]
    public class DeviceCommandTests
    {
        ServiceFixture _f;

        public DeviceCommandTests(ServiceFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// Minute precision, the form the pass strings take.
        /// </summary>
        static string At(DateTime t) { return t.ToString("yyyy-MM-ddTHH:mm"); }

        static XElement Ok(XElement reply)
        {
            Assert.True(bool.Parse(reply.Element("status").Value), reply.ToString());
            return reply;
        }

        /// <summary>
        /// System events from from until a minute ahead.
        /// </summary>
        XElement[] Events(DateTime from)
        {
            return _f.Service._db.GetSystemEvents(from, DateTime.UtcNow.AddMinutes(1)).Elements("event").ToArray();
        }

        [Fact]
        public void WandOnAStoredPortWithTheLicenceRefused()
        {
            // start lies a second back so that events logged by this test fall inside it. The
            // passes are three hours old.
            DateTime start = DateTime.UtcNow.AddSeconds(-1), t = DateTime.UtcNow.AddHours(-3);
            int number = 10 + new Random().Next(110);
            using (var wand = new WandProcess().Start(number, "1001@" + At(t), "1002@" + At(t.AddMinutes(5)), "1001@" + At(t.AddMinutes(12))))
            using (var c = new ServiceFixture.Client("admin", "admin"))
            using (var other = new ServiceFixture.Client("admin", "admin"))
            {
                // Once the port is added, the service finds the wand, refuses its licence and
                // pushes DeviceBadLicense, which is awaited below.
                _f.Service._db.AddPort(wand.Port);
                // A key already known keeps its checkpoint when the route is added.
                Guid known = Guid.NewGuid();
                // Key 1002 is tied to the "Известный" checkpoint before the wand's route is added.
                Ok(c.Command(new XElement("routeup", new XElement("uuid", Guid.NewGuid()), new XElement("name", "Старый"), new XElement("loop", false),
                    new XElement("checkpoint", new XElement("uuid", known), new XElement("name", "Известный"), new XElement("key_number", 1002)))));

                XElement search = c.Command(new XElement("search"));
                Assert.Equal("false", search.Element("status").Value);
                // search fails and says that no connecting cord is attached.
                Assert.Equal("Не подключён ни один соединительный шнур.", search.Element("exception").Value);
                Assert.Equal(wand.Port, c.Event("DeviceBadLicense").Element("adapter").Value);
                Assert.Contains(Events(start), e => e.Element("state").Value == "Неправильная лицензия");

                Ok(c.Command(new XElement("portselect", new XElement("port", wand.Port))));
                // A port held by one session is refused to another session.
                Assert.Equal("Порт занят.", other.Command(new XElement("portselect", new XElement("port", wand.Port))).Element("exception").Value);

                // Three passes were stored, with the memory size of 32 and a good battery.
                XElement info = Ok(c.Command(new XElement("devinfo"))).Element("devinfo");
                Assert.Equal(number.ToString(), info.Element("number").Value);
                Assert.Equal("32", info.Element("size").Value);
                Assert.Equal("3", info.Element("events").Value);
                Assert.Equal("OK", info.Element("battery").Value);

                XElement read = Ok(c.Command(new XElement("routeread")));
                Assert.Equal(new[] { "1001", "1002", "1001" }, read.Elements("pass").Select(p => p.Element("point").Value));

                // dbinit is empty while the wand is not registered.
                Assert.Equal("", Ok(c.Command(new XElement("getinit"))).Element("dbinit").Value);
                Ok(c.Command(new XElement("init")));
                // init on an unregistered wand logs it as foreign, with the port and its number.
                Assert.Contains(Events(start), e => e.Element("state").Value == "Чужой жезл" && e.Element("misc_info").Value == wand.Port + ", номер жезла - " + number);

                // A route read from a wand not yet registered is added all the same.
                Ok(c.Command(new XElement("routeadd", new XElement("route", new XElement("name", "Без регистрации " + number),
                    new XElement("pass", new XElement("order", 0), new XElement("time", t), new XElement("point", 9000 + number))))));

                Guid device = Guid.Parse(Ok(c.Command(new XElement("devreg", new XElement("number", number), new XElement("name", "Жезл")))).Element("uuid").Value);
                // A second registration of the same number is refused.
                Assert.Equal("false", c.Command(new XElement("devreg", new XElement("number", number), new XElement("name", "Ещё"))).Element("status").Value);
                Ok(c.Command(new XElement("init")));
                // Given to a user, the wand's info names that user.
                Ok(c.Command(new XElement("devassign", new XElement("device", device), new XElement("user", _f.Service._db.UserByLogin("admin").UUID),
                    new XElement("password", ServiceFixture.Hash("admin")))));
                // "Имя" is the admin user's last name in this database.
                Assert.Equal("Имя", Ok(c.Command(new XElement("devinfo"))).Element("devinfo").Element("user").Element("lastname").Value);

                string name = "Маршрут " + number;
                // The passes 1001, 1002, 1001 begin and end on the same key, so the route is a
                // loop. 1001 gets a new checkpoint named after the route, and 1002 keeps
                // "Известный". The gaps are 5 and 12 − 5 = 7 minutes.
                Ok(c.Command(new XElement("routeadd", new XElement("route", new XElement("name", name), read.Elements("pass")))));
                XElement route = Ok(c.Command(new XElement("getcheckroutes"))).Element("checkroutes").Elements("route").Single(r => r.Element("name").Value == name);
                Assert.Equal("true", route.Element("loop").Value);
                Assert.Equal(new[] { "Маршрут " + number + " - 1", "Известный" }, route.Elements("checkpoint").Select(p => p.Element("name").Value));
                Assert.Equal(new[] { TimeSpan.FromMinutes(5).Ticks.ToString(), TimeSpan.FromMinutes(7).Ticks.ToString() }, route.Elements("checkpoint").Select(p => p.Element("to_next").Value));
                // Adding the route initialised the wand again, so its marker is back at 0.
                Assert.Equal(0, _f.Service._adapters.Single(a => a.Name == wand.Port).ReadEventMarker().Address);

                XElement init = Ok(c.Command(new XElement("getinit")));
                // After init, the time on the wand and the time in the database agree.
                Assert.Equal(DateTime.Parse(init.Element("devinit").Value), DateTime.Parse(init.Element("dbinit").Value));
                Ok(c.Command(new XElement("devnum", new XElement("number", number + 1))));
                // Renumbering keeps the device's uuid.
                Assert.Equal(device, _f.Service._db.DeviceByNumber(number + 1).UUID);
                Ok(c.Command(new XElement("processed")));
                // Registered, initialised by init, given to a user, route added (initialising it again), number changed.
                Assert.Equal(new[] { "Зарегистрирован жезл", "Инициализирован жезл", "Жезл передан сотруднику", "Загружен маршрут", "Инициализирован жезл", "Изменён номер жезла" },
                    _f.Service._db.GetDeviceEvents(device, start, DateTime.UtcNow.AddMinutes(1)).Elements("event").Select(e => e.Element("type").Value));

                // The processed wand goes away: its session is complete, logged as normal with the wand.
                wand.Stop();
                // Stopping a processed wand pushes DeviceCompletedForSession.
                c.Event("DeviceCompletedForSession");
                XElement gone = _f.Service._db.GetDeviceEvents(device, start, DateTime.UtcNow.AddMinutes(1)).Elements("event").Last();
                Assert.Equal("Отключён жезл|Норма", gone.Element("type").Value + "|" + gone.Element("state").Value);

                // It comes back with its ring just full (marker back at 0), the last pass on a low battery.
                wand.Start(number, Enumerable.Range(1, 32).Select(k => k + "@" + At(t) + (k == 32 ? "!" : "")).ToArray());
                // On reconnecting, the licence is checked and refused again.
                c.Event("DeviceBadLicense");
                Assert.Equal("Low", Ok(c.Command(new XElement("devinfo"))).Element("devinfo").Element("battery").Value);
                // With the ring full, routeread is refused with the memory-overflow text.
                Assert.Equal("Память жезла переполнена", c.Command(new XElement("routeread")).Element("exception").Value);
            }
        }
    
        [Fact]
        public void EventsReadBehindTheLicenceAreStored()
        {
            DateTime t = DateTime.UtcNow.AddHours(-2);
            // Truncated to the minute, so the stored times match the At strings.
            t = new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, DateTimeKind.Utc);
            int number = 130 + new Random().Next(120);
            // The key depends on the device number, so each run gets its own checkpoint.
            uint key = 5000u + (uint)number;
            // A known key, an unknown 6000, uint.MaxValue and the known key again with "!".
            using (var wand = new WandProcess().Start(number, key + "@" + At(t), "6000@" + At(t.AddMinutes(1)),
                "4294967295@" + At(t.AddMinutes(2)), key + "@" + At(t.AddMinutes(3)) + "!"))
            {
                _f.Service._db.UploadRoute(new XElement("routeup", new XElement("uuid", Guid.NewGuid()), new XElement("name", "Проверка"), new XElement("loop", false),
                    new XElement("checkpoint", new XElement("uuid", Guid.NewGuid()), new XElement("name", "Ворота " + number), new XElement("key_number", key))));
                Guid device = _f.Service._db.AddDevice(number, "Проверка");
                var adapter = new COMDeviceAdapter(null, wand.Port);
                var connected = new BlockingCollection<AdapterEventType>();
                adapter.OnEvent += (a, e) => connected.Add(e.EventType);
                adapter.Active = true;
                AdapterTests.WaitFor(connected, AdapterEventType.Connect);

                // ProcessDeviceEvents is private and is invoked on the test thread, so it has
                // finished before the asserts run.
                typeof(WMService).GetMethod("ProcessDeviceEvents", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_f.Service, new object[] { adapter });

                var stored = _f.Service._db.GetDeviceEvents(device, t.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1)).Elements("event")
                    .Select(e => string.Join("|", e.Element("type").Value, e.Element("state").Value, e.Element("checkpoint").Value, e.Element("misc_info").Value)).ToArray();
                // The known key is logged under its checkpoint name, and 6000 with its hex value
                // 0x1770. uint.MaxValue is logged as a violation, and the "!" pass with a flat
                // battery. Then come the count of 4 loaded events and the initialisation.
                Assert.Equal(new[] {
                    "Пройдена контрольная точка|Норма|Ворота " + number + "|",
                    "Пройдена контрольная точка|Норма||0x1770",
                    "Нарушение режима работы|Вскрытие корпуса жезла||0xffffffff",
                    "Пройдена контрольная точка|Батарея жезла разряжена|Ворота " + number + "|",
                    "Загружены события|Норма||4",
                    "Инициализирован жезл|Норма||" }, stored);
                // Processing initialised the wand, so both init times agree and its memory is
                // empty.
                Assert.Equal(adapter.ReadInitDateTime(), _f.Service._db.GetDeviceInitTime(device));
                Assert.Empty(adapter.ReadEvents());
                adapter.Dispose();
            }
        }

        [Fact]
        public void PushedEventsWaitForTheirAcknowledgement()
        {
            // AutoAck is off, so the test acknowledges events itself.
            using (var c = new ServiceFixture.Client("admin", "admin") { AutoAck = false })
            {
                // The adapter is never activated; it only serves as the source of the events.
                var adapter = new COMDeviceAdapter(null, "/tmp/wm-no-port");
                _f.Service._se.PropagateEvent(new SystemEventArgs(SystemEventType.DeviceProcessed, adapter));
                _f.Service._se.PropagateEvent(new SystemEventArgs(SystemEventType.DeviceReadyForSession, adapter));
                XElement first;
                // A wand that another test left connected may be reported first.
                while ((first = c.Next("e")).Element("type").Value != "DeviceProcessed")
                    c.Socket.Send(new XElement("ea", first.Element("ack").Value));
                // Until the first event is acknowledged, the second is held back.
                Assert.Throws<TimeoutException>(() => c.Next("e", 1));
                c.Socket.Send(new XElement("ea", first.Element("ack").Value));
                Assert.Equal("DeviceReadyForSession", c.Next("e").Element("type").Value);
            }
        }
    }
}
