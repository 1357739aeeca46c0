/*
 * Runs the WinForms client through ClientUi against the service held by ServiceFixture. Rows are
 * seeded straight through the service's database object, then checked after the client has saved
 * them back. The test thread never touches a control directly: it reads and writes through
 * ClientUi.Do and Get, and buttons whose handlers may block, such as those opening modal forms,
 * are pressed with ClientUi.Click and followed by polling. Fresh Guids and random numbers keep
 * rows apart, because the tests in the "service" collection share one database.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using WalkMate;
using WalkMateService;
using Xunit;

namespace WalkMate.Tests
{
    /// <summary>The client against the service's own session, run under a display.</summary>
    [Collection("service")]
    public class ClientTests
    {
        /// <summary>
        /// Shared by all tests of the "service" collection.
        /// </summary>
        ServiceFixture _f;

        public ClientTests(ServiceFixture f)
        {
            _f = f;
        }

        /// <summary>
        /// A blank 320×240 PNG as base64, the form the "image" element of a sector upload takes.
        /// </summary>
        static string Png()
        {
            using (var b = new Bitmap(320, 240))
            using (var ms = new MemoryStream())
            {
                b.Save(ms, ImageFormat.Png);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Waits for the newest visible LoginForm, then fills it in and presses OK on the UI
        /// thread. The login is always "admin".
        /// </summary>
        static void Login(string password)
        {
            LoginForm login = ClientUi.Form<LoginForm>();
            ClientUi.Do(login, () =>
            {
                ClientUi.Find<TextBox>(login, "LoginBox").Text = "admin";
                ClientUi.Find<TextBox>(login, "PasswordBox").Text = password;
                ClientUi.Find<Button>(login, "OkBtn").PerformClick();
            });
        }

        /// <summary>
        /// OnMouseDown, OnMouseMove and OnMouseUp are protected, so they are called by reflection.
        /// The handlers run directly, with left-button arguments at control-relative coordinates.
        /// </summary>
        static void Mouse(Control c, string on, int x, int y)
        {
            typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
        }

        /// <summary>
        /// Opens the vertex's context menu, clicks the item whose Name matches and closes the menu,
        /// all on the UI thread. Single throws if the item is missing.
        /// </summary>
        static void Menu(MainForm main, GraphicSector.RouteVertex vertex, string item)
        {
            ClientUi.Do(main, () =>
            {
                // As a right click on the vertex opens its menu: Mono's WinForms names the source there.
                ContextMenuStrip menu = vertex.ContextMenuStrip;
                typeof(ContextMenuStrip).GetMethod("SetSourceControl", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(menu, new object[] { vertex });
                menu.Show(vertex, new Point(2, 2));
                menu.Items.Cast<ToolStripItem>().Single(i => i.Name == item).PerformClick();
                menu.Close();
            });
        }

        [Fact]
        public void LoginEditSectorAndOpenReports()
        {
            // s is the sector, r the route and p the checkpoint on the route's first vertex.
            Guid s = Guid.NewGuid(), r = Guid.NewGuid(), p = Guid.NewGuid();
            // Six hex digits make the name unique. Because the other sector's name begins with
            // this one, tree nodes are matched on their exact text.
            string name = "Сектор " + s.ToString("N").Substring(0, 6), other = name + " б";
            // Builds vertex rows for route r in sector s, all at y = 50. Only vertex 0 carries a
            // checkpoint, and a null checkpoint gives an empty element.
            Func<int, int, XElement> rts = (n, x) => new XElement("rts", new XElement("sector_uuid", s), new XElement("route_uuid", r),
                new XElement("vertex_number", n), new XElement("x", x), new XElement("y", 50), new XElement("checkpoint_uuid", n == 0 ? (Guid?)p : null));
            _f.Service._db.UploadSector(new XElement("sectorup", new XElement("uuid", s), new XElement("name", name),
                new XElement("image", Png()), new XElement("image_scale_factor", 1)));
            _f.Service._db.UploadSector(new XElement("sectorup", new XElement("uuid", Guid.NewGuid()), new XElement("name", other),
                new XElement("image", Png()), new XElement("image_scale_factor", 1)));
            // The checkpoint key is drawn from 7000000 to 7099999 so it differs from keys used
            // elsewhere.
            _f.Service._db.UploadRoute(new XElement("routeup", new XElement("uuid", r), new XElement("name", "Вокруг склада"), new XElement("loop", false),
                new XElement("checkpoint", new XElement("uuid", p), new XElement("name", "Дверь"), new XElement("key_number", 7000000 + new Random().Next(100000))),
                rts(0, 20), rts(1, 100), rts(2, 180)));

            using (new ClientUi())
            {
                // A wrong password must show the failure text and enable OK again before the real
                // login.
                Login("wrong");
                LoginForm login = ClientUi.Form<LoginForm>();
                ClientUi.WaitText(login, "InfoLabel", "Вход не выполнен");
                Assert.True(ClientUi.Get(login, () => ClientUi.Find<Button>(login, "OkBtn").Enabled));
                Login("admin");

                MainForm main = ClientUi.Form<MainForm>();
                TreeView tree = ClientUi.Find<TreeView>(main, "SectorTree");
                // The tree is filled after login, so the test polls for the sector's node.
                ClientUi.WaitUntil(() => ClientUi.Get(main, () => tree.Nodes.Cast<TreeNode>().Any(n => n.Text == name)), "sectors");
                GraphicSector sector = ClientUi.Find<GraphicSector>(main, "Sector");
                ClientUi.Do(main, () => tree.SelectedNode = tree.Nodes.Cast<TreeNode>().Single(n => n.Text == name));
                // With an image scale factor of 1, each vertex's Left equals the x it was uploaded
                // with: 20, 100, 180.
                var vertices = ClientUi.Get(main, () => sector.Controls.OfType<GraphicSector.RouteVertex>().OrderBy(v => v.Number).ToArray());
                Assert.Equal(new[] { 20, 100, 180 }, vertices.Select(v => ClientUi.Get(main, () => v.Left)));
                Assert.Equal("Дверь", ClientUi.Get(main, () => vertices[0].Text));

                // Drag the last vertex 30 pixels down, insert one after the first, delete the middle one.
                ClientUi.Do(main, () =>
                {
                    // Down at (3,3), move and up at (3,33): a 30-pixel drag, so y goes from 50 to
                    // 80.
                    Mouse(vertices[2], "OnMouseDown", 3, 3);
                    Mouse(vertices[2], "OnMouseMove", 3, 33);
                    Mouse(vertices[2], "OnMouseUp", 3, 33);
                });
                // vertices keeps the original three controls. After the insert, the order is the
                // old first, the new vertex, the old middle and the old last. Deleting vertices[1]
                // removes the old middle, so the save holds vertex 0 at x 20, the new vertex 1 and
                // vertex 2 at x 180.
                Menu(main, vertices[0], "InsertItem");
                Menu(main, vertices[1], "DeleteItem");
                ClientUi.Do(main, () => ClientUi.Find<TextBox>(main, "SectorNameBox").Text = name + " (2)");
                // Click does not wait, so the save is confirmed by the state label below.
                ClientUi.Click(main, "SaveBtn");
                ClientUi.WaitText(main, "StateLabel", "Сектор сохранён.");

                XElement map = _f.Service._db.GetRouteMapData();
                Assert.Equal(name + " (2)", map.Elements("sector").Single(x => x.Element("uuid").Value == s.ToString()).Element("name").Value);
                var saved = map.Elements("rts").Where(x => x.Element("sector_uuid").Value == s.ToString()).ToArray();
                // Renumbered 0, 1, 2 after the insert and delete, as traced above.
                Assert.Equal(new[] { "0", "1", "2" }, saved.Select(x => x.Element("vertex_number").Value));
                Assert.Equal(new[] { "20", "180" }, new[] { saved[0], saved[2] }.Select(x => x.Element("x").Value));
                Assert.Equal("80", saved[2].Element("y").Value);
                Assert.Equal(p.ToString(), saved[0].Element("checkpoint_uuid").Value);

                // The route's first vertex can be deleted too.
                Menu(main, vertices[0], "DeleteItem");
                ClientUi.Click(main, "SaveBtn");
                // Of the three saved rows, two remain.
                ClientUi.WaitUntil(() => _f.Service._db.GetRouteMapData().Elements("rts").Count(x => x.Element("sector_uuid").Value == s.ToString()) == 2, "first vertex deleted");
                // Another sector shown: every vertex of this one is disposed.
                var shown = ClientUi.Get(main, () => sector.Controls.OfType<GraphicSector.RouteVertex>().ToArray());
                ClientUi.Do(main, () => tree.SelectedNode = tree.Nodes.Cast<TreeNode>().Single(n => n.Text == other));
                // Selecting the other sector disposes every vertex control of this one.
                Assert.All(shown, v => Assert.True(v.IsDisposed));

                // The report form is modal, so it is opened with Click and then closed on its own
                // thread.
                ClientUi.Click(main, "ReportsBtn");
                ReportSelectForm reports = ClientUi.Form<ReportSelectForm>();
                ClientUi.Do(reports, () => reports.Close());
            }
        }

        [Fact]
        public void AddRouteReadFromTheWand()
        {
            // 251 to 254 lies outside the ranges DeviceCommandTests draws device numbers from
            // (10–119 and 130–249).
            int number = 251 + new Random().Next(4);
            // One hour back, so all passes are in the past.
            DateTime t = DateTime.UtcNow.AddHours(-1);
            uint k = 8000000u + (uint)new Random().Next(100000);
            string name = "С жезла " + k;
            // Eleven passes, keys k .. k + 9 a minute apart, then k again: a loop, with "10" after "9".
            string[] passes = Enumerable.Range(0, 10).Select(i => (k + i) + "@" + t.AddMinutes(i).ToString("s")).Concat(new[] { k + "@" + t.AddMinutes(14).ToString("s") }).ToArray();
            using (var wand = new WandProcess().Start(number, passes))
            {
                // The service's adapter for the wand is set going here, behind the licence check.
                var adapter = new COMDeviceAdapter(null, wand.Port);
                // A device with this number may remain from an earlier run, so it is reused;
                // otherwise a new one is added.
                adapter.DeviceTag = _f.Service._db.DeviceByNumber(number) != null ? _f.Service._db.DeviceByNumber(number).UUID : _f.Service._db.AddDevice(number, "Жезл " + number);
                // Binds the service's own DeviceEventCallback, so this adapter's events reach the
                // service as its own adapters' events do.
                adapter.OnEvent += (AdapterEventHandler)Delegate.CreateDelegate(typeof(AdapterEventHandler), _f.Service, "DeviceEventCallback");
                // Listed in _adapters, the adapter is found by the service's commands; the finally
                // block removes it so later tests in the collection don't find it.
                _f.Service._adapters.Add(adapter);
                try
                {
                    adapter.Active = true;
                    using (new ClientUi())
                    {
                        Login("admin");
                        MainForm main = ClientUi.Form<MainForm>();
                        // The main form's state label names the wand's port once the service
                        // reports it.
                        ClientUi.WaitText(main, "StateLabel", wand.Port);
                        ClientUi.Click(main, "RouteAddBtn");
                        RouteAddForm add = ClientUi.Form<RouteAddForm>();
                        // k comes first and last, so the eleven passes are read as a loop.
                        ClientUi.WaitText(add, "InfoLabel", "Считан кольцевой маршрут из 11 пунктов.");
                        ClientUi.Do(add, () => ClientUi.Find<TextBox>(add, "NameTextBox").Text = name);
                        ClientUi.Click(add, "NextBtn");
                        ClientUi.WaitText(add, "InfoLabel", "Маршрут успешно добавлен.");
                        ClientUi.Click(add, "NextBtn");
                        ClientUi.WaitUntil(() => !add.Visible, "RouteAddForm closed");
                    }
                    XElement route = _f.Service._db.GetCheckpointedRoutes().Elements("route").Single(x => x.Element("name").Value == name);
                    // Ten checkpoints, since k repeats. Keys k to k+9 are one minute apart, and
                    // the last gap runs from minute 9 to minute 14: 5 minutes.
                    Assert.Equal(Enumerable.Repeat(1, 9).Concat(new[] { 5 }).Select(m => TimeSpan.FromMinutes(m).Ticks.ToString()),
                        route.Elements("checkpoint").Select(x => x.Element("to_next").Value));
                }
                finally
                {
                    _f.Service._adapters.Remove(adapter);
                    adapter.Dispose();
                }
            }
        }
    }
}
