/*
 * Runs the client's Program.Main on a single background STA thread, once for each ClientUi
 * created, and gives the test thread helpers to poll, find controls and marshal calls to that
 * thread. The constructor queues its own event. The thread takes it, runs Main until the client's
 * last form closes, then sets it. Dispose closes the open forms topmost first and waits for that
 * event. Starts queue behind one another, so a second instance only runs once the first one's Main
 * has returned.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace WalkMate.Tests
{
    /// <summary>
    /// The client started as Program.Main starts it. Every start runs on one UI thread, since Mono's
    /// WinForms posts to the thread that first used it.
    /// </summary>
    internal class ClientUi : IDisposable
    {
        /// <summary>
        /// Starts queued by constructors, taken in order by the one UI thread.
        /// </summary>
        static BlockingCollection<ManualResetEventSlim> _starts = new BlockingCollection<ManualResetEventSlim>();
        ManualResetEventSlim _ended = new ManualResetEventSlim();

        static ClientUi()
        {
            var thread = new Thread(() =>
            {
                // Blocks between starts; Main runs synchronously, so one client runs at a time.
                foreach (ManualResetEventSlim ended in _starts.GetConsumingEnumerable())
                {
                    typeof(WalkMate.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                    ended.Set();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            // A background thread does not keep the test process alive.
            thread.IsBackground = true;
            thread.Start();
        }

        internal ClientUi()
        {
            _starts.Add(_ended);
        }

        internal static void WaitUntil(Func<bool> condition, string what)
        {
            // 200 polls 100 ms apart: about 20 s. An InvalidOperationException from the condition,
            // as when a form's handle is not yet created, counts as "not yet".
            for (int i = 0; i < 200; i++)
            {
                try { if (condition()) return; } catch (InvalidOperationException) { }
                Thread.Sleep(100);
            }
            throw new TimeoutException(what);
        }

        internal static T Form<T>() where T : Form
        {
            T form = null;
            // The newest open form of that type, once it is visible and has a handle, which Invoke
            // on it needs.
            WaitUntil(() => (form = Application.OpenForms.OfType<T>().LastOrDefault()) != null && form.IsHandleCreated && form.Visible, typeof(T).Name);
            return form;
        }

        internal static T Find<T>(Control form, string name) where T : Control
        {
            // Searches nested controls; Single throws when none or several match the name.
            return (T)form.Controls.Find(name, true).Single();
        }

        internal static void Do(Control c, Action a)
        {
            // Invoke blocks until the action has run on the UI thread.
            c.Invoke(a);
        }

        internal static R Get<R>(Control c, Func<R> f)
        {
            return (R)c.Invoke(f);
        }

        /// <summary>Clicks without waiting, for buttons that open a modal form.</summary>
        internal static void Click(Control form, string button)
        {
            // BeginInvoke returns at once; with Invoke, a click that opens a modal form would
            // block until that form closed.
            form.BeginInvoke((Action)(() => Find<Button>(form, button).PerformClick()));
        }

        internal static void WaitText(Control form, string control, string text)
        {
            Control c = Find<Control>(form, control);
            // Waits until the text contains the given text, not until it equals it.
            WaitUntil(() => Get(form, () => c.Text).Contains(text), control + ": " + text);
        }

        public void Dispose()
        {
            // The topmost form first, so that each modal form returns before the one under it closes.
            for (int i = 0; i < 10 && !_ended.IsSet; i++)
            {
                Form top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible);
                if (top == null) break;
                top.BeginInvoke((Action)(() => top.Close()));
                _ended.Wait(0);
                // Each close is waited for, up to 20 s, or until Main has ended. At most ten forms
                // are closed.
                WaitUntil(() => !top.Visible || _ended.IsSet, "closing " + top.Name);
            }
            // Waits up to 20 s for Main to return.
            _ended.Wait(20000);
        }
    }
}
