/*
 * Checks the service itself over its database and its TLS protocol, sharing the one fixture
 * instance with the report tests. The first test checks what starting on an empty folder leaves
 * behind: the database file, a seeded admin whose password hash matches ServiceFixture.Hash, a
 * logged licence refusal, and a certificate stored under a key. The other tests log in through
 * ServiceFixture.Client and wait for the service to close the connection, after a disconnect
 * command or a wrong password.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Linq;
using WalkMateService;
using Xunit;

namespace WalkMate.Tests
{
    [Collection("service")]
    public class ServiceTests
    {
        ServiceFixture _f;

        public ServiceTests(ServiceFixture f)
        {
            _f = f;
        }

        [Fact]
        public void StartCreatesSeededDatabaseAndLogsRefusedLicence()
        {
            var db = _f.Service._db;
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(_f.DataFolder, "Ixtalor", "WalkMate", "WalkMate.sdf")));
            var admin = db.UserByLogin("admin");
            Assert.True(admin.IS_ADMIN);
            Assert.Equal(ServiceFixture.Hash("admin"), admin.PASSWORD);
            // With no cable connected the licence is invalid. The refusal is found as a system
            // event within an hour either side of now.
            Assert.False(_f.Service.LicenseValid());
            var refusal = db.GetSystemEvents(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow.AddHours(1)).Elements("event")
                .First(e => e.Element("type").Value == "Нарушение режима работы");
            Assert.Equal("Неправильная лицензия", refusal.Element("state").Value);
            Assert.Equal("Не подключён ни один соединительный шнур.", refusal.Element("misc_info").Value);
            // The certificate kept in the settings does not open without the service's own key.
            byte[] pfx = Convert.FromBase64String((string)WMService.ReadServiceSetting("PFX"));
            // Opening with an empty password must throw, because the stored PFX is protected by
            // the service's own key.
            Assert.ThrowsAny<CryptographicException>(() => new X509Certificate2(pfx, ""));
        }

        [Fact]
        public void AdminLogsInAndDisconnects()
        {
            using (var c = new ServiceFixture.Client("admin", "admin"))
            {
                Assert.Equal("true", c.Reply.Element("status").Value);
                Assert.Equal("true", c.Reply.Element("admin").Value);
                Assert.Equal("5", c.Reply.Element("ack").Value);
                var r = c.Command(new XElement("disconnect"));
                Assert.Equal("ca", r.Name.LocalName);
                // Polls for up to 50 × 100 ms = 5 s for the socket to report that it has closed.
                for (int i = 0; i < 50 && !c.Closed; i++) Thread.Sleep(100);
                Assert.True(c.Closed);
            }
            // The window runs from five minutes before to one minute after now, so it covers this
            // test's login and logout.
            var types = _f.Service._db.GetSystemEvents(DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddMinutes(1))
                .Elements("event").Select(e => e.Element("type").Value).ToList();
            Assert.Contains("Вход оператора", types);
            Assert.Contains("Выход оператора", types);
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            using (var c = new ServiceFixture.Client("admin", "wrong"))
            {
                Assert.Equal("false", c.Reply.Element("status").Value);
                // After a refused login the service closes the connection by itself, without a
                // disconnect command.
                for (int i = 0; i < 50 && !c.Closed; i++) Thread.Sleep(100);
                Assert.True(c.Closed);
            }
        }
    }
}
