/*
 * Drives the WinForms client against the shared running service to check the four report forms.
 * Each test first writes its own route, user, device or events straight into the service's
 * database, with GUID-derived names so that leftovers from other tests cannot collide. It then
 * logs in through the UI, opens the report by its button on the report selector, and compares the
 * rows of the events list. The helpers must run in order: OpenReports yields the selector, then
 * Report opens one form, reads it and closes it, so the same selector can open the next report.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using WalkMate;
using WalkMateService;
using Xunit;

namespace WalkMate.Tests
{
    /// <summary>The four report forms, opened by ReportSelectForm's buttons in the client.</summary>
    [Collection("service")]
    public class ReportTests
    {
        ServiceFixture _f;

        public ReportTests(ServiceFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// Logs in as admin/admin, then presses ReportsBtn on the main window; the selector it
        /// returns can be reused by several Report calls.
        /// </summary>
        static ReportSelectForm OpenReports()
        {
            LoginForm login = ClientUi.Form<LoginForm>();
            ClientUi.Do(login, () =>
            {
                ClientUi.Find<TextBox>(login, "LoginBox").Text = "admin";
                ClientUi.Find<TextBox>(login, "PasswordBox").Text = "admin";
                ClientUi.Find<Button>(login, "OkBtn").PerformClick();
            });
            ClientUi.Click(ClientUi.Form<MainForm>(), "ReportsBtn");
            return ClientUi.Form<ReportSelectForm>();
        }

        /// <summary>Opens a report by its button, picks the choice named so (if any) and returns its rows.</summary>
        static string[][] Report<T>(ReportSelectForm reports, string button, string choice, string status) where T : Form
        {
            ClientUi.Click(reports, button);
            T form = ClientUi.Form<T>();
            if (choice != null)
            {
                ComboBox box = ClientUi.Find<ComboBox>(form, "ChoiceBox");
                // The wanted item has to be present before it is selected. Single on the next line
                // then throws if two items have the same text.
                ClientUi.WaitUntil(() => ClientUi.Get(form, () => box.Items.Cast<object>().Any(i => i.ToString() == choice)), choice);
                ClientUi.Do(form, () => box.SelectedItem = box.Items.Cast<object>().Single(i => i.ToString() == choice));
            }
            // Rows are read only once the status label shows the expected text, the count of
            // events for the period.
            ClientUi.WaitText(form, "StatusLabel", status);
            ListView list = ClientUi.Find<ListView>(form, "EventsList");
            // Each row becomes the texts of its sub-items in column order, so index 0 is the first
            // column.
            string[][] rows = ClientUi.Get(form, () => list.Items.Cast<ListViewItem>().Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray());
            ClientUi.Do(form, () => form.Close());
            // Waits until the form is hidden, so that the next click on the same selector looks
            // for a new form.
            ClientUi.WaitUntil(() => !form.Visible, typeof(T).Name + " closed");
            return rows;
        }

        [Fact]
        public void RoutePassesNameTheirCheckpoints()
        {
            Guid r = Guid.NewGuid(), p = Guid.NewGuid();
            // Six hex digits of the route GUID make the route name unique, so the combo box choice
            // matches exactly one item.
            string name = "Отчётный " + r.ToString("N").Substring(0, 6);
            // One checkpoint linked to the route at sequence 0. The random key number falls in
            // 9000000–9099999.
            _f.Service._db.UploadRoute(new XElement("routeup", new XElement("uuid", r), new XElement("name", name), new XElement("loop", false),
                new XElement("checkpoint", new XElement("uuid", p), new XElement("name", "Проходная"), new XElement("key_number", 9000000 + new Random().Next(100000))),
                new XElement("ctr", new XElement("checkpoint_uuid", p), new XElement("route_uuid", r), new XElement("sequence_number", 0),
                    new XElement("to_next", ""), new XElement("deviation", ""))));
            // Thirty seconds ago, so the event is already in the past when the report is read.
            DateTime t = DateTime.UtcNow.AddSeconds(-30);
            _f.Service._db.PutEvent(t, 1, 2, p, null, null, null);
            using (new ClientUi())
            {
                string[][] rows = Report<SelectRouteForm>(OpenReports(), "RouteLogBtn", name, "Событий за период: 1");
                // The time is stored in UTC, so the expected text is converted to local time in
                // "G" format. The last three columns are empty for this event.
                Assert.Equal(new[] { t.ToLocalTime().ToString("G"), "Пройдена контрольная точка", "Батарея жезла разряжена", "Проходная", "", "", "" }, rows.Single());
            }
        }

        [Fact]
        public void UserAndDeviceEvents()
        {
            Guid u = Guid.NewGuid();
            _f.Service._db.UploadUser(new XElement("user", new XElement("uuid", u), new XElement("firstname", "Анна"), new XElement("middlename", "Ильинична"),
                new XElement("lastname", "Отчётова" + u.ToString("N").Substring(0, 4)), new XElement("is_admin", false), new XElement("login", ""), new XElement("password", "")));
            // Device numbers fall in 400000–499999, and the name reuses the user's four-digit
            // suffix.
            Guid d = _f.Service._db.AddDevice(400000 + new Random().Next(100000), "Жезл " + u.ToString("N").Substring(0, 4));
            _f.Service._db.PutEvent(DateTime.UtcNow.AddSeconds(-20), 13, 1, null, d, u, "передан");
            using (new ClientUi())
            {
                ReportSelectForm reports = OpenReports();
                // The user choice is listed as last name, first name, middle name.
                string[] user = Report<SelectUserForm>(reports, "UserLogBtn", "Отчётова" + u.ToString("N").Substring(0, 4) + " Анна Ильинична", "Событий за период: 1").Single();
                // Only columns 1, 5 and 6 are compared: the event type, the user shortened to
                // initials, and the free text given to PutEvent.
                Assert.Equal(new[] { "Жезл передан сотруднику", "Отчётова" + u.ToString("N").Substring(0, 4) + " А. И.", "передан" }, new[] { user[1], user[5], user[6] });
                // The device choice text is its name followed by its number, which is read back
                // from the database because AddDevice returns only the GUID.
                string device = String.Format("Жезл {0} (№ {1})", u.ToString("N").Substring(0, 4), _f.Service._db.GetDevices().Single(x => x.UUID == d).NUMBER);
                Assert.Equal("Жезл " + u.ToString("N").Substring(0, 4), Report<SelectDeviceForm>(reports, "DeviceLogBtn", device, "Событий за период: 1").Single()[4]);
            }
        }

        [Fact]
        public void SystemLogAndItsRefusal()
        {
            string mark = "журнал " + Guid.NewGuid().ToString("N");
            _f.Service._db.PutEvent(DateTime.UtcNow.AddSeconds(-10), 0, 0, null, null, null, mark);
            using (new ClientUi())
            {
                ReportSelectForm reports = OpenReports();
                // Contains rather than Single, because the system log also holds events that other
                // tests write, such as operator logins.
                Assert.Contains(Report<SystemLogForm>(reports, "SystemLogBtn", null, "Событий за период:"), row => row[6] == mark);

                // The service's database fails: the reply is refused with its reason.
                DatabaseEngine db = _f.Service._db;
                // A database engine on a file that is then disposed and deleted stands in for the
                // service's database, so the service's next query fails.
                string file = System.IO.Path.GetTempFileName() + ".sdf";
                var broken = new DatabaseEngine(null, "Provider=Microsoft.SQLSERVER.CE.OLEDB.4.0;Data Source=" + file);
                broken.Dispose();
                System.IO.File.Delete(file);
                _f.Service._db = broken;
                try
                {
                    Assert.Empty(Report<SystemLogForm>(reports, "SystemLogBtn", null, "Ошибка получения данных"));
                }
                finally
                {
                    // Restored in finally, so the later tests that share this fixture still get a
                    // working database.
                    _f.Service._db = db;
                }
            }
        }
    }
}
