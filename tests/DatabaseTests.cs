/*
 * Opens a DatabaseEngine on a fresh temporary .sdf file for each test, since xUnit builds one
 * instance of the class per test; Dispose closes the engine and deletes the file. The tests check
 * that the schema's unique and foreign-key constraints are enforced and that rows survive closing
 * and reopening the file.
 */
using System;
using System.IO;
using System.Linq;
using WalkMateService;
using Xunit;

namespace WalkMate.Tests
{
    /// <summary>The service's database on the SQL Server Compact stand-in.</summary>
    public class DatabaseTests : IDisposable
    {
        string _file = Path.Combine(Path.GetTempPath(), "wm-db-" + Guid.NewGuid().ToString("N") + ".sdf");
        DatabaseEngine _db;

        public DatabaseTests()
        {
            _db = new DatabaseEngine(null, "Provider=Microsoft.SQLSERVER.CE.OLEDB.4.0;Data Source=" + _file);
        }

        public void Dispose()
        {
            _db.Dispose();
            File.Delete(_file);
        }

        [Fact]
        public void ConstraintsOfTheSchemaHold()
        {
            _db.AddDevice(7, "Первый");
            // The error text is upper-cased before the check, so its case does not matter.
            Assert.Contains("UNIQUE", Assert.ThrowsAny<Exception>(() => _db.AddDevice(7, "Второй")).Message.ToUpper());
            // Both a second argument of 99 and a random checkpoint Guid must be refused by a
            // foreign key.
            Assert.Contains("FOREIGN KEY", Assert.ThrowsAny<Exception>(() => _db.PutEvent(DateTime.UtcNow, 99, 1, null, null, null, null)).Message.ToUpper());
            Assert.Contains("FOREIGN KEY", Assert.ThrowsAny<Exception>(() => _db.PutEvent(DateTime.UtcNow, 1, 1, Guid.NewGuid(), null, null, null)).Message.ToUpper());
            // The refused insert left only the first device.
            Assert.Single(_db.GetDevices());
        }

        [Fact]
        public void ReopenedDatabaseKeepsItsRows()
        {
            Guid d = _db.AddDevice(3, "Жезл");
            _db.Dispose();
            _db = new DatabaseEngine(null, "Provider=Microsoft.SQLSERVER.CE.OLEDB.4.0;Data Source=" + _file);
            Assert.Equal(d, _db.DeviceByNumber(3).UUID);
            // A new database holds exactly one user, though the test adds none.
            Assert.Single(_db.GetUsers());
        }
    }
}
