using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Recadia.Tests
{
    // Runs window code on a thread of its own, as the program's UI thread, and reads the stand-ins'
    // records. Each test that listens takes a port of its own, since a listener stays for the run.
    static class Ui
    {
        public static readonly string Profile = Launcher.Profile();
        public static readonly string BrowserLog = Path.Combine(Profile, ".recadia", "browser.log");

        // Mono's WinForms ends a message loop through the first UI thread's queue, so one thread
        // serves every test.
        static readonly BlockingCollection<Action> Work = new BlockingCollection<Action>();

        static Ui()
        {
            var thread = new Thread(() =>
            {
                foreach (Action body in Work.GetConsumingEnumerable())
                    body();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static Task Begin(Action body)
        {
            var done = new TaskCompletionSource<bool>();
            Work.Add(() =>
            {
                try { body(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        public static void Run(Action body)
        {
            End(Begin(body));
        }

        // Waits for the UI thread's work and throws what it threw.
        public static void End(Task work)
        {
            Assert.True(((IAsyncResult)work).AsyncWaitHandle.WaitOne(60000), "the UI thread is still busy");
            work.GetAwaiter().GetResult();
        }

        // Waits until done, false after the time is up; on a UI thread its messages are pumped.
        public static bool Until(Func<bool> done, int milliseconds = 8000)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                if (SynchronizationContext.Current is WindowsFormsSynchronizationContext)
                    Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        public static MainWindow Open(int port, string setup = null, string go = null)
        {
            var window = MainWindow.Create(port, "https://app.example", setup, go);
            window.Show();
            Assert.True(Until(() => View(window).CoreWebView2 != null));
            return window;
        }

        public static WebView2 View(Form window)
        {
            return window.Controls.OfType<WebView2>().Single();
        }

        public static string Browsed()
        {
            return File.Exists(BrowserLog) ? File.ReadAllText(BrowserLog) : "";
        }

        public static Process Server(int port)
        {
            var server = Process.Start(new ProcessStartInfo(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app", "server.exe"), port.ToString())
                { UseShellExecute = false });
            Assert.True(Until(() => Answers(port)));
            return server;
        }

        public static bool Answers(int port)
        {
            return Launcher.Running(port) != null;
        }
    }
}
