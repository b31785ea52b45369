/*
 * Drives the main window end to end. Each test queues its body onto the shared UI thread with
 * Ui.Run, opens a window with Ui.Open and feeds page actions through PageDoes. It then checks the
 * view's Source, its Log of page traffic, the browser log read by Ui.Browsed, window properties or
 * files under the profile. Ui.Until pumps messages while it waits, so timers and posted work on
 * the UI thread can run between checks. Tests that change settings files, registry values or
 * Console.Out put them back in finally blocks so later tests start from the same state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Recadia.Tests
{
    // What the main window does, each part driven as the page would drive it through the WebView2 stand-in.
    public class WindowTests
    {
        /// <summary>
        /// Shared by every test whose window needs no listening server; the token test starts a
        /// server and so takes a port of its own.
        /// </summary>
        const int Port = 47870;

        [Fact]
        public void OnlyTheLocalServerAndTheCloudStayInTheWindow()
        {
            Ui.Run(() =>
            {
                var window = Ui.Open(Port);
                var web = Ui.View(window).CoreWebView2;
                // A page link to the local server on this port stays in the window, so Source
                // follows it.
                Ui.View(window).PageDoes("href http://127.0.0.1:" + Port + "/setup");
                Assert.Equal("http://127.0.0.1:" + Port + "/setup", web.Source);
                // None of these may move the window: the https link and the page opened as a new
                // window go to the browser log, and the ftp link goes nowhere.
                Ui.View(window).PageDoes("href https://elsewhere.test/a");
                Ui.View(window).PageDoes("href ftp://files.test/b");
                Ui.View(window).PageDoes("open https://elsewhere.test/new");
                Assert.Equal("http://127.0.0.1:" + Port + "/setup", web.Source);
                // Until waits for the last handoff to reach the log before the other two entries
                // are checked.
                Assert.True(Ui.Until(() => Ui.Browsed().Contains("https://elsewhere.test/new")));
                Assert.Contains("https://elsewhere.test/a", Ui.Browsed());
                Assert.DoesNotContain("files.test", Ui.Browsed());
                // A site saved in the settings counts as the cloud.
                string saved = Path.Combine(Ui.Profile, ".recadia", "autosave.json");
                // Written after the window opened, so the test expects the saved site to be read
                // when the link is followed, not only at start.
                File.WriteAllText(saved, "{\"url\":\"https://cabinet.test\"}");
                try
                {
                    Ui.View(window).PageDoes("href https://cabinet.test/inbox");
                    Assert.Equal("https://cabinet.test/inbox", web.Source);
                }
                finally
                {
                    // Deleted even on failure so later tests don't treat this site as the cloud.
                    File.Delete(saved);
                }
                window.Close();
            });
        }

        [Fact]
        public void SignInGoesToTheBrowserAndItsReturnIsTakenOnce()
        {
            Ui.Run(() =>
            {
                var window = Ui.Open(Port);
                var web = Ui.View(window).CoreWebView2;
                // The login link blanks the window and sends a start URL to the browser instead,
                // carrying a fresh challenge and the original next path.
                Ui.View(window).PageDoes("href https://app.example/account/login?next=%2Finbox");
                Assert.True(Ui.Until(() => web.Source == "about:blank"));
                Match start = Regex.Match(Ui.Browsed(),
                    @"https://app\.example/account/app/start\?app_challenge=([\w-]+)&next=%2Finbox");
                Assert.True(start.Success);
                window.Call("recadia://open?path=%2Faccount%2Fapp%2Fexchange%3Fcode%3Dabc");
                Match exchange = Regex.Match(web.Source,
                    @"^https://app\.example/account/app/exchange\?code=abc&verifier=([\w-]+)$");
                Assert.True(exchange.Success);
                using (var sha = SHA256.Create())
                {
                    // The challenge must be the SHA-256 of the verifier in unpadded base64url:
                    // trailing '=' trimmed, '+' turned into '-' and '/' into '_'.
                    string challenge = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(exchange.Groups[1].Value)))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    Assert.Equal(start.Groups[1].Value, challenge);
                }
                // Replaying the same return after moving on leaves Source unchanged, so a verifier
                // is spent by its first exchange.
                Ui.View(window).PageDoes("href https://app.example/");
                window.Call("recadia://open?path=%2Faccount%2Fapp%2Fexchange%3Fcode%3Dabc");
                Assert.Equal("https://app.example/", web.Source);
                window.Close();
            });
        }

        [Fact]
        public void ThePageGetsTheShellMarksAndTheToolbarOnlyWhenSilent()
        {
            Ui.Run(() =>
            {
                var window = Ui.Open(Port);
                var bar = window.Controls.OfType<ToolStrip>().Single();
                // The script injected at open shows up in the view's Log and sets the data-shell
                // mark.
                Assert.Contains("data-shell", Ui.View(window).Log);
                Ui.View(window).PageDoes("shell-ready");
                // After shell-ready the toolbar must stay hidden for the whole 2.5 seconds, so
                // Until returning false is the pass.
                Assert.False(Ui.Until(() => bar.Visible, 2500));
                Ui.View(window).PageDoes("href https://app.example/tasks");
                // A new page that has not reported ready brings the toolbar back within 4 seconds.
                Assert.True(Ui.Until(() => bar.Visible, 4000));
                window.Close();
            });
        }

        [Fact]
        public void ThePageControlsTheWindow()
        {
            Ui.Run(() =>
            {
                var window = Ui.Open(Port);
                var view = Ui.View(window);
                view.PageDoes("frame-ready");
                // frame-ready gives the window a 4 pixel top padding and tells the page that it
                // draws its own frame.
                Assert.True(Ui.Until(() => window.Padding.Top == 4));
                Assert.Contains("data-shell-frame','own", view.Log);
                // The same message toggles: the first maximizes and the second restores, checked
                // through the native zoomed state.
                view.PageDoes("window-maximize");
                Assert.True(Ui.Until(() => Native.IsZoomed(window.Handle)));
                view.PageDoes("window-maximize");
                Assert.True(Ui.Until(() => !Native.IsZoomed(window.Handle)));
                view.PageDoes("theme-dark");
                Assert.Equal(Color.FromArgb(32, 32, 32), window.BackColor);
                view.PageDoes("fullscreen");
                Assert.True(Ui.Until(() => window.FormBorderStyle == FormBorderStyle.None));
                view.PageDoes("window-close");
                // Either a disposed form or a hidden one counts as closed.
                Assert.True(Ui.Until(() => window.IsDisposed || !window.Visible));
            });
        }

        [Fact]
        public void ANotificationShowsAToastOnlyForAKnownPage()
        {
            // Toasts are printed to the console, so output is captured here and Console.Out is
            // restored in finally for the tests after.
            var printed = new StringWriter();
            TextWriter before = Console.Out;
            Console.SetOut(printed);
            try
            {
                Ui.Run(() =>
                {
                    var window = Ui.Open(Port);
                    window.WindowState = FormWindowState.Minimized;
                    Ui.View(window).PageDoes("notify:{\"to\":\"elsewhere\",\"title\":\"X\",\"body\":\"Y\"}");
                    Ui.View(window).PageDoes("notify:{\"to\":\"inbox\",\"title\":\"T\",\"body\":\"B\"}");
                    Assert.True(Ui.Until(() => printed.ToString().Contains("recadia://go?to=inbox")));
                    Assert.DoesNotContain("elsewhere", printed.ToString());
                    window.Close();
                });
            }
            finally
            {
                Console.SetOut(before);
            }
        }

        [Fact]
        public void LocalSetupCallsCarryTheWindowToken()
        {
            const int port = 47880;
            // Starts the server process and waits until it answers on its port before any window
            // opens.
            var server = Ui.Server(port);
            string tokenFile = Path.Combine(Ui.Profile, ".recadia", "window-token");
            try
            {
                Ui.Run(() =>
                {
                    var window = Ui.Open(port, "http://127.0.0.1:" + port + "/setup");
                    var view = Ui.View(window);
                    // Local calls take the form id|action|body, and replies come back in the Log
                    // as local-reply:id|status|body, so the id ties each reply to its call.
                    view.PageDoes("local:1|state|");
                    Assert.True(Ui.Until(() => view.Log.Contains("local-reply:1|200|{")));
                    view.PageDoes("local:2|save|{\"url\":\"https://cabinet.test\"}");
                    Assert.True(Ui.Until(() => view.Log.Contains("local-reply:2|200|")));
                    Assert.Contains("https://cabinet.test", File.ReadAllText(Path.Combine(Ui.Profile, ".recadia", "autosave.json")));
                    string token = File.ReadAllText(tokenFile);
                    // With other contents in the token file, the next call is answered 403; the
                    // saved token is written back afterwards.
                    File.WriteAllText(tokenFile, "wrong");
                    view.PageDoes("local:3|state|");
                    Assert.True(Ui.Until(() => view.Log.Contains("local-reply:3|403|")));
                    File.WriteAllText(tokenFile, token);
                    window.Close();
                });
            }
            finally
            {
                // Runs even if the test fails, so neither the saved site nor the server process
                // outlives it.
                File.Delete(Path.Combine(Ui.Profile, ".recadia", "autosave.json"));
                server.Kill();
            }
        }

        [Fact]
        public void PickFolderAnswersTheDialogsOutcome()
        {
            Ui.Run(() =>
            {
                var window = Ui.Open(Port);
                // This WinForms Timer ticks on the UI thread while Until pumps messages, so the
                // dialog opened by pick-folder gets closed and the page hears a cancel.
                var closer = new Timer { Interval = 500 };
                closer.Tick += delegate
                {
                    // The forms are copied to a list first, because closing one changes OpenForms.
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != window).ToList())
                        dialog.Close();
                };
                closer.Start();
                Ui.View(window).PageDoes("pick-folder");
                Assert.True(Ui.Until(() => Ui.View(window).Log.Contains("folder-cancel")));
                closer.Dispose();
                window.Close();
            });
        }

        [Fact]
        public void TheWindowsLookReachesTheWindowAndThePage()
        {
            // CreateSubKey also opens keys that already exist, so the values are set under the
            // user's own settings and deleted in finally.
            using (var personalize = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize"))
            using (var dwm = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\DWM"))
            using (var text = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Accessibility"))
            {
                personalize.SetValue("AppsUseLightTheme", 0);
                // The page is expected to get '#0078d4' from this value, its low three bytes read
                // in reverse order.
                dwm.SetValue("AccentColor", unchecked((int)0xffd47800));
                // A text scale of 125 percent becomes a zoom factor of 1.25 in the view.
                text.SetValue("TextScaleFactor", 125);
                try
                {
                    Ui.Run(() =>
                    {
                        var window = Ui.Open(Port);
                        Assert.Equal(Color.FromArgb(32, 32, 32), window.BackColor);
                        Assert.Equal(1.25, Ui.View(window).ZoomFactor);
                        Assert.Contains("'--accent':'#0078d4'", Ui.View(window).Log);
                        window.Close();
                    });
                }
                finally
                {
                    personalize.DeleteValue("AppsUseLightTheme");
                    dwm.DeleteValue("AccentColor");
                    text.DeleteValue("TextScaleFactor");
                }
            }
        }

        [Fact]
        public void ThePlacementIsCentredFirstAndKeptAfter()
        {
            // false lets the delete pass when nothing is saved, so the first open has no placement
            // to restore.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Recadia\\Window", false);
            Ui.Run(() =>
            {
                var window = Ui.Open(Port);
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                // The window's centre must match the working area's within one pixel, which allows
                // for the integer halving of both widths.
                Assert.InRange(window.Left + window.Width / 2 - (area.Left + area.Width / 2), -1, 1);
                window.Bounds = new Rectangle(30, 40, 700, 650);
                window.Close();
                // Create without Show already applies the bounds that Close saved, so they come
                // back exactly.
                window = MainWindow.Create(Port, "https://app.example", null, null);
                Assert.Equal(new Rectangle(30, 40, 700, 650), window.Bounds);
                Assert.Equal(FormWindowState.Normal, window.WindowState);
                window.Dispose();
                // What closing a maximized window keeps (Mono under Xvfb has no window manager to maximize).
                Placement.Save(new Rectangle(30, 40, 700, 650), true);
                window = MainWindow.Create(Port, "https://app.example", null, null);
                Assert.Equal(FormWindowState.Maximized, window.WindowState);
                window.Dispose();
            });
            // Removes the placement again so it doesn't reach other tests.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Recadia\\Window", false);
        }

        [Fact]
        public void TheJumpListIsCommittedThroughTheShell()
        {
            // Passes when Update(false) returns true.
            Assert.True(JumpList.Update(false));
        }
    }
}
