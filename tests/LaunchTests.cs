/*
 * Runs Recadia.exe as separate processes and the tray owner inside the test process, and plays
 * later launches through WindowLink and the page through the WebView2 stub's log and PageDoes. The
 * process tests share the real Launcher.Port and its WindowLink port 47816, so each one must leave
 * both free through End in its finally. The in-process tests use 47830, 47840 and 47850, whose
 * listeners sit one above, at 47831, 47841 and 47851, apart from 47816.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Recadia.Tests
{
    // The program's start and the tray: Recadia.exe as a user starts it, and the tray's owner
    // reached through WindowLink as a later launch reaches it.
    public class LaunchTests
    {
        // Recadia.exe as a user starts it; what it prints gathers in printed.
        static Process Start(StringBuilder printed, params string[] args)
        {
            // UseShellExecute must be false for RedirectStandardOutput to work; the WebView2 stub
            // prints each page log line to stdout as "webview2: ...", and that output is what the
            // tests read.
            var process = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Recadia.exe"),
                string.Join(" ", args)) { UseShellExecute = false, RedirectStandardOutput = true });
            // OutputDataReceived runs on a pool thread while Shows reads from the test thread,
            // hence the lock on printed in both places.
            process.OutputDataReceived += (s, e) => { lock (printed) printed.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            return process;
        }

        /// <summary>
        /// Matches against everything printed since Start, not only new lines. The default of 15000
        /// ms is above the 10 s (100 tries of 100 ms) that Main may spend waiting for a freshly
        /// started server.
        /// </summary>
        static bool Shows(StringBuilder printed, string text, int milliseconds = 15000)
        {
            return Ui.Until(() => { lock (printed) return printed.ToString().Contains(text); }, milliseconds);
        }

        /// <summary>
        /// Quit goes first so the resident leaves. StopServer then posts /stop with the token from
        /// window-token, which the server wrote when it started, so the stop works even though no
        /// live launch owns the server. WaitForExit results are ignored here; only the final
        /// assertion can fail.
        /// </summary>
        static void End(Process first)
        {
            Start(new StringBuilder(), "--quit").WaitForExit(10000);
            first.WaitForExit(10000);
            Launcher.StopServer();
            Assert.True(Ui.Until(() => !Ui.Answers(Launcher.Port)));
        }

        [Fact]
        public void AStartBringsUpTheServerAndTheWindowOnTheCabinet()
        {
            var printed = new StringBuilder();
            var first = Start(printed);
            try
            {
                Assert.True(Shows(printed, "https://app.example"));
                Assert.True(Ui.Answers(Launcher.Port));
            }
            finally
            {
                End(first);
            }
        }

        /// <summary>
        /// --background makes Main send "tray". Nobody takes it here, so this launch becomes the
        /// resident with background set. The later plain launch sends "show", gets "ok" and returns
        /// at once, which is why it exits within 10 s while the page log shows up in the first
        /// one's output.
        /// </summary>
        [Fact]
        public void ABackgroundStartShowsNoWindowUntilALaterPlainStart()
        {
            var printed = new StringBuilder();
            var first = Start(printed, "--background");
            try
            {
                Assert.True(Ui.Until(() => Ui.Answers(Launcher.Port), 15000));
                // The stub puts this prefix on every page log line, so no such line in 2 s means
                // no page was driven.
                Assert.False(Shows(printed, "webview2", 2000));
                Assert.True(Start(new StringBuilder()).WaitForExit(10000));
                Assert.True(Shows(printed, "https://app.example"));
            }
            finally
            {
                End(first);
            }
        }

        [Fact]
        public void QuitEndsTheRunningOneAndLeavesTheServer()
        {
            var printed = new StringBuilder();
            var first = Start(printed);
            try
            {
                Assert.True(Shows(printed, "https://app.example"));
                // A --quit launch returns after Send whether or not its message was taken, and it
                // never reaches the server start. For the same reason, End can repeat it later
                // against nobody.
                Assert.True(Start(new StringBuilder(), "--quit").WaitForExit(10000));
                Assert.True(first.WaitForExit(10000));
                Assert.True(Ui.Answers(Launcher.Port));
            }
            finally
            {
                End(first);
            }
        }

        // Runs the tray's owner on the UI thread while the body acts as later launches.
        static void Resident(int port, string running, Action body)
        {
            Task ui = Ui.Begin(() => Recadia.Resident.Run(port, running, true, null));
            // Send only returns true once Listen's thread accepts on port+1 and answers "ok", so
            // this waits for the resident to be listening.
            Assert.True(Ui.Until(() => WindowLink.Send(port, "tray")));
            try
            {
                body();
            }
            finally
            {
                WindowLink.Send(port, "quit");
                Ui.End(ui);
            }
        }

        static MainWindow Window()
        {
            MainWindow window = null;
            // Takes the newest MainWindow with a handle whose page log shows a navigation. The
            // stub logs "navigated to" on Navigate and NavigateToString, not on GoBack or Reload.
            Assert.True(Ui.Until(() => (window = Application.OpenForms.OfType<MainWindow>().LastOrDefault(w => w.IsHandleCreated)) != null
                && PageLog(window).Contains("navigated to")));
            return window;
        }

        static string PageLog(MainWindow window, string pageDoes = null)
        {
            // Invoke runs on the window's UI thread, which owns the stub's TextBoxes, and returns
            // the log after any page action.
            return (string)window.Invoke((Func<string>)(() =>
            {
                // A line such as "go-ready" matches none of the href, open or fullscreen-element
                // forms, so the stub's PageDoes posts it to the host as a web message.
                if (pageDoes != null)
                    Ui.View(window).PageDoes(pageDoes);
                return Ui.View(window).Log;
            }));
        }

        [Fact]
        public void ALinkOpensItsPageOnceThePageIsReady()
        {
            Resident(47830, "ready", () =>
            {
                Assert.True(WindowLink.Send(47830, "recadia://go?to=inbox"));
                var window = Window();
                // The link came before the page said it was ready, so nothing of it may show until
                // go-ready is posted.
                Assert.DoesNotContain("go:inbox", PageLog(window));
                PageLog(window, "go-ready");
                Assert.True(Ui.Until(() => PageLog(window).Contains("go:inbox")));
                Assert.True(WindowLink.Send(47830, "recadia://go?to=nowhere"));
                Assert.True(WindowLink.Send(47830, "recadia://go?to=tasks"));
                Assert.True(Ui.Until(() => PageLog(window).Contains("go:tasks")));
                // go:tasks appearing proves the later link went through. The absence of nowhere
                // after that means that link was dropped, not still waiting.
                Assert.DoesNotContain("nowhere", PageLog(window));
            });
        }

        [Fact]
        public void TheTrayMenuOpensPagesAndItsStopEndsTheServer()
        {
            Ui.Server(Launcher.Port);
            Ui.Run(() =>
            {
                // Reflection reaches the non-public constructor and the private icon field. The
                // resident uses 47840, while StopServer always posts to Launcher.Port, which is
                // why the last check is on that port.
                var resident = (Resident)Activator.CreateInstance(typeof(Resident),
                    BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { 47840, "ready" }, null);
                var icon = (NotifyIcon)typeof(Resident).GetField("icon", BindingFlags.NonPublic | BindingFlags.Instance)
                    .GetValue(resident);
                ToolStripItemCollection items = icon.ContextMenuStrip.Items;
                // A separator's text may be empty or null; ?? turns both into "".
                Assert.Equal(new[] { "Open Recadia", "New task", "Inbox", "", "Stop Recadia" },
                    items.Cast<ToolStripItem>().Select(i => i.Text ?? ""));
                // By the order asserted above, items[2] is Inbox and items[4] is Stop Recadia.
                items[2].PerformClick();
                var window = Application.OpenForms.OfType<MainWindow>().Last();
                Assert.True(Ui.Until(() => Ui.View(window).CoreWebView2 != null));
                Ui.View(window).PageDoes("go-ready");
                Assert.True(Ui.Until(() => Ui.View(window).Log.Contains("go:inbox")));
                items[4].PerformClick();
                Assert.True(Ui.Until(() => window.IsDisposed));
                resident.Dispose();
            });
            Assert.True(Ui.Until(() => !Ui.Answers(Launcher.Port)));
        }

        [Fact]
        public void AWindowWhoseEngineFailsSendsTheSetupPageToTheBrowser()
        {
            // A plain file here makes Directory.CreateDirectory on this path throw, and the stub's
            // CreateAsync turns that into a failed task.
            string blocked = Path.Combine(Ui.Profile, ".recadia", "window");
            Directory.CreateDirectory(Path.GetDirectoryName(blocked));
            // An existing folder is removed first, since File.WriteAllText cannot write over a
            // directory.
            if (Directory.Exists(blocked))
                Directory.Delete(blocked, true);
            File.WriteAllText(blocked, "not a folder");
            try
            {
                Resident(47850, "setup", () =>
                {
                    Assert.True(WindowLink.Send(47850, "show"));
                    Assert.True(Ui.Until(() => Ui.Browsed().Contains("http://127.0.0.1:47850/setup")));
                });
            }
            finally
            {
                // Removing the file lets later runs create the folder again.
                File.Delete(blocked);
            }
        }
    }
}
