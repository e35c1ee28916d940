/*
 * Gives the tests one long-lived STA thread for all WinForms work. Run queues a job on it and
 * blocks until the job ends, rethrowing any exception on the caller, while Pump, called inside
 * such a job, spins that thread's message loop until a condition holds. Get reads private fields
 * or properties by name. Click first draws through the Launcher's private paint method so the hit
 * map is current, then sends mouse events at a hit's centre.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DalvoVel.Tests
{
    /// <summary>Runs WinForms work on one STA thread, pumps its messages, and clicks the Launcher's own hit ids.</summary>
    static class Ui
    {
        static readonly BlockingCollection<Action> Jobs = new BlockingCollection<Action>();
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        static Ui()
        {
            // A background thread does not keep the test process alive; jobs are consumed in
            // order, one at a time.
            var t = new Thread(() => { foreach (var a in Jobs.GetConsumingEnumerable()) a(); }) { IsBackground = true };
            // The apartment state must be set before Start, and WinForms needs STA.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
        }

        public static void Run(Action a)
        {
            Exception err = null; var done = new ManualResetEventSlim();
            // The exception is caught inside the job so the worker survives, and done is set in
            // finally so Wait returns even on failure.
            Jobs.Add(() => { try { a(); } catch (Exception e) { err = e; } finally { done.Set(); } });
            done.Wait();
            // Capture rethrows with the original stack trace.
            if (err != null) ExceptionDispatchInfo.Capture(err).Throw();
        }

        public static void Pump(Func<bool> until, int ms = 30000)
        {
            var sw = Stopwatch.StartNew();
            // DoEvents lets timers and posted callbacks run, which is how background results reach
            // the form while the test waits.
            while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            // Checks once more after the deadline and fails with "timed out" if the condition
            // still does not hold.
            Assert.True(until(), "timed out");
        }

        public static T Get<T>(object o, string name)
        {
            // Fields are tried first, then properties; a name that is neither leaves GetProperty
            // null and the call throws NullReferenceException.
            var f = o.GetType().GetField(name, Any);
            if (f != null) return (T)f.GetValue(o);
            return (T)o.GetType().GetProperty(name, Any).GetValue(o);
        }

        public static Launcher Form(TrayContext app) { return Get<Launcher>(app, "_form"); }

        /// <summary>Exits the app and stops its timers and its window's, which this test thread would otherwise go on pumping.</summary>
        public static void End(TrayContext app)
        {
            var f = Form(app);
            app.ExitAll();
            // Disposes every Timer held in a field of the app or the form, skipping a null form.
            foreach (object o in new object[] { app, f })
                if (o != null)
                    foreach (var fi in o.GetType().GetFields(Any))
                        (fi.GetValue(o) as System.Windows.Forms.Timer)?.Dispose();
        }

        /// <summary>Draws the window into a bitmap the way OnPaint does, which also rebuilds the hit map.</summary>
        public static Bitmap Draw(Launcher f)
        {
            // The bitmap matches the client area; the caller disposes it.
            var bmp = new Bitmap(f.ClientSize.Width, f.ClientSize.Height);
            using (var g = Graphics.FromImage(bmp)) typeof(Launcher).GetMethod("PaintWindow", Any).Invoke(f, new object[] { g });
            return bmp;
        }

        public static void Click(Launcher f, string id)
        {
            Draw(f).Dispose();
            var hit = Get<Dictionary<string, RectangleF>>(f, "_hit");
            Assert.True(hit.ContainsKey(id), "no hit " + id);
            // Hit rectangles are unscaled, so the centre is multiplied by _s: X 10, width 20 and
            // _s 1.5 give a pixel x of (10 + 10) × 1.5 = 30.
            float s = Get<float>(f, "_s");
            var r = hit[id];
            var e = new MouseEventArgs(MouseButtons.Left, 1, (int)((r.X + r.Width / 2) * s), (int)((r.Y + r.Height / 2) * s), 0);
            // Down and up are sent at the same point so that the handler sees a click in place.
            typeof(Launcher).GetMethod("OnMouseDown", Any).Invoke(f, new object[] { e });
            typeof(Launcher).GetMethod("OnMouseUp", Any).Invoke(f, new object[] { e });
        }
    }
}
