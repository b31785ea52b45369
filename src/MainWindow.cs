/*
 * Hosts a web app in a WebView2 control inside a WinForms window and ties the page to the desktop.
 * After the form loads, OnLoad starts the engine, registers a script that tags every document with
 * shell attributes, and navigates to the start address. OnNavigation keeps only local and cloud
 * pages inside the window and sends other pages, including sign-in, to the default browser. The
 * page talks back through string web messages handled by OnMessage, which can switch to a frame
 * the page draws itself, move the window, show toasts, pick folders or relay calls to the local
 * setup server. WndProc reshapes the non-client area for that frame and reacts to DPI and system
 * setting changes. A second launch arrives through Call with either a page link or the sign-in
 * return, which is matched against the one-time verifier stored when sign-in was sent out.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Recadia
{
    // The application window: it shows the website inside the Microsoft
    // WebView2 control and lends it Windows 11 frame decorations.
    internal sealed class MainWindow : Form
    {
        /// <summary>
        /// Window messages handled in WndProc; the values are the standard Win32 message numbers.
        /// </summary>
        private const int WmSettingChange = 0x001A;
        private const int WmDpiChanged = 0x02E0;
        private const int WmNcCalcSize = 0x0083;
        private const int WmNcHitTest = 0x0084;
        private const int WmNcActivate = 0x0086;

        /// <summary>
        /// Hit-test results that WndProc returns for WM_NCHITTEST: the client area, the top edge
        /// and the two top corners.
        /// </summary>
        private const int HtClient = 1;
        private const int HtTop = 12;
        private const int HtTopLeft = 13;
        private const int HtTopRight = 14;

        /// <summary>
        /// ShowWindow commands; SwMaximize is also compared with the saved placement's show command
        /// when the window closes.
        /// </summary>
        private const int SwMaximize = 3;
        private const int SwMinimize = 6;
        private const int SwRestore = 9;

        /// <summary>
        /// SetWindowPos flags; SwpFrameChanged makes Windows send WM_NCCALCSIZE again, so a frame
        /// change takes effect.
        /// </summary>
        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpFrameChanged = 0x0020;

        // Account pages that are opened in the browser instead of the window.
        private static readonly Regex SignInPage = new Regex(
            "^/account/(login|signup|forgot|reset|verify|oauth|app/start)(/|$)");

        /// <summary>
        /// True when the UI language is Russian; it picks the toolbar and wait-page texts.
        /// </summary>
        private readonly bool ru;
        private readonly WebView2 view = new WebView2();

        // The toolbar only shows when the page does not report its own shell.
        private readonly ToolStrip bar = new ToolStrip();

        private readonly string cabinet;
        private readonly string setup;
        /// <summary>
        /// One-shot timer started after each completed navigation; its tick brings back the toolbar
        /// and the system frame.
        /// </summary>
        private readonly System.Windows.Forms.Timer barCheck = new System.Windows.Forms.Timer();
        private readonly int port;
        /// <summary>
        /// Whether the saved placement ended maximized; it is applied once, in the constructor.
        /// </summary>
        private readonly bool restoreMaximized;
        /// <summary>
        /// The current light or dark look, taken from the system and overridden by theme messages
        /// from the page.
        /// </summary>
        private bool light = SystemLook.Light();
        /// <summary>
        /// Id of the registered document-creation script, kept so that script can be replaced when
        /// the system look changes.
        /// </summary>
        private string shellScriptId;
        /// <summary>
        /// shellReady and goReady are cleared at every navigation start and set by the page's
        /// shell-ready and go-ready messages.
        /// </summary>
        private bool shellReady;
        private bool goReady;
        private bool fullScreen;
        /// <summary>
        /// True while the page draws its own caption; WndProc and the top strip both depend on it.
        /// </summary>
        private bool ownFrame;
        /// <summary>
        /// Bounds in the normal state, reapplied after a maximize while the own frame is on.
        /// </summary>
        private Rectangle normalBounds = Rectangle.Empty;
        private bool wasMaximized;
        /// <summary>
        /// Last zoom taken from the system text size; it starts at 1, so an unchanged scale of 1
        /// sets no zoom.
        /// </summary>
        private double textScale = 1;
        private FormWindowState beforeFullScreen;
        /// <summary>
        /// The one-time sign-in verifier and the origin it was issued for; both are set when
        /// sign-in goes to the browser, and the verifier is cleared once it is used.
        /// </summary>
        private string verifier;
        private string signInOrigin;
        /// <summary>
        /// Set when the engine cannot start in OnLoad and exposed through Failed.
        /// </summary>
        private bool failed;
        /// <summary>
        /// A page target waiting for the page to report go-ready; null when nothing waits.
        /// </summary>
        private string pendingGo;

        // False when the machine is missing the WebView2 runtime; the
        // launcher then shows a message instead.
        public static bool Available()
        {
            // The lookup throws when no runtime is installed; both that and an empty version
            // string count as unavailable.
            try
            {
                return !string.IsNullOrEmpty(
                    CoreWebView2Environment.GetAvailableBrowserVersionString());
            }
            catch
            {
                return false;
            }
        }

        // The window, or null when the machine is missing the engine.  A link
        // can ask to be opened first: it waits until the page is ready.
        public static MainWindow Create(int port, string cabinet, string setup, string go)
        {
            if (!Available())
                return null;
            // pendingGo is set after the constructor but before the form loads, so the target
            // waits for the first go-ready message.
            return new MainWindow(port, cabinet, setup) { pendingGo = go };
        }

        // True when the engine could not be started for this window.
        public bool Failed
        {
            get { return failed; }
        }

        // A second launch of Recadia sends its command here.
        public void Call(string message)
        {
            OnCall(message);
        }

        private MainWindow(int port, string cabinet, string setup)
        {
            this.ru = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru";
            this.port = port;
            this.cabinet = cabinet;
            this.setup = setup;
            Text = "Recadia";
            // Automatic scaling is off; the sizes below are scaled by hand with the factor of the
            // screen the window lands on.
            AutoScaleMode = AutoScaleMode.None;
            // At first start the window sits in the middle of the working
            // area; afterwards exactly where the user left it.
            Rectangle savedBounds;
            if (Placement.Load(out savedBounds, out restoreMaximized))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = savedBounds;
            }
            else
            {
                // Worked example: a 1920 x 1040 working area at scale 1.5 gives min(1920, 1840) by
                // min(1290, 960), so the window is 1840 x 960 and sits 40, 40 from the area's
                // corner. The 80-pixel cut keeps a margin when the default size does not fit.
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                float scale = Native.ScaleAt(new Point(
                    area.Left + area.Width / 2, area.Top + area.Height / 2));
                Size size = new Size(
                    Math.Min((int)(1280 * scale), area.Width - 80),
                    Math.Min((int)(860 * scale), area.Height - 80));
                StartPosition = FormStartPosition.Manual;
                Bounds = new Rectangle(
                    area.Left + (area.Width - size.Width) / 2,
                    area.Top + (area.Height - size.Height) / 2,
                    size.Width, size.Height);
            }
            // The scale is taken at a point just inside the window's top-left, so the minimum size
            // suits the monitor the window starts on.
            SetMinimum(Native.ScaleAt(new Point(Bounds.Left + 40, Bounds.Top + 16)));
            if (restoreMaximized)
                WindowState = FormWindowState.Maximized;
            try
            {
                Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch
            {
                // The window just keeps its default icon.
            }

            // The view is added before the toolbar. The later control docks first, so the
            // top-docked bar takes its strip and the Fill view gets the rest.
            view.Dock = DockStyle.Fill;
            Controls.Add(view);

            bar.GripStyle = ToolStripGripStyle.Hidden;
            bar.Padding = new Padding(6, 4, 6, 4);
            bar.Font = new Font("Segoe UI", 10F);
            bar.RenderMode = ToolStripRenderMode.System;
            // Back does nothing until the engine exists and has history.
            Button(ru ? "Назад" : "Back", delegate
            {
                if (view.CoreWebView2 != null && view.CoreWebView2.CanGoBack)
                    view.CoreWebView2.GoBack();
            });
            Button(ru ? "Обновить" : "Reload", delegate
            {
                if (view.CoreWebView2 != null)
                    view.CoreWebView2.Reload();
            });
            // Hidden at start; only the timer below shows it.
            bar.Visible = false;
            Controls.Add(bar);

            // A page that has not reported its shell this long after loading
            // gets the toolbar and the system frame back.
            barCheck.Interval = 1500;
            barCheck.Tick += delegate
            {
                // Stopping makes the timer one-shot until the next completed navigation starts it
                // again.
                barCheck.Stop();
                bar.Visible = true;
                SetOwnFrame(false);
            };

            // Order matters: normalBounds is updated before the top strip is recomputed and before
            // the page hears the new state.
            Resize += delegate
            {
                KeepNormalSize();
                UpdateTopStrip();
                TellWindowState();
            };
            ApplyLook();
            Load += OnLoad;
            FormClosing += delegate
            {
                // A closed window gets no toolbar or frame back.
                barCheck.Stop();
                // The placement's Normal rectangle is the restored size even while the window is
                // maximized or minimized, so the next start gets the normal bounds plus the
                // maximized flag.
                Native.Placement placement = new Native.Placement();
                placement.Length = Marshal.SizeOf(typeof(Native.Placement));
                if (Native.GetWindowPlacement(Handle, ref placement))
                {
                    Placement.Save(
                        Rectangle.FromLTRB(placement.Normal.Left, placement.Normal.Top,
                            placement.Normal.Right, placement.Normal.Bottom),
                        placement.ShowCmd == SwMaximize);
                }
                else
                {
                    // Fallback when the call fails: RestoreBounds stands in for the normal
                    // rectangle of a maximized or minimized window.
                    Placement.Save(WindowState == FormWindowState.Normal
                        ? Bounds : RestoreBounds, WindowState == FormWindowState.Maximized);
                }
            };
        }

        // 500 x 600 at the screen's own scale.
        private void SetMinimum(float scale)
        {
            // Example: at scale 1.5 the minimum is 750 x 900. WM_DPICHANGED calls this again with
            // the new monitor's factor.
            MinimumSize = new Size((int)(500 * scale), (int)(600 * scale));
        }

        // The size this window had before maximize is kept, and when it is
        // back to normal with its own frame it gets that size back exactly.
        private void KeepNormalSize()
        {
            // A maximize only records that it happened; the saved normalBounds stays as it was.
            if (WindowState == FormWindowState.Maximized)
            {
                wasMaximized = true;
                return;
            }
            // Minimized states change nothing.
            if (WindowState != FormWindowState.Normal)
                return;
            // Back from maximized with the own frame: the saved bounds are reapplied after the
            // current message finishes. The stored value is left untouched, so a later restore
            // uses it as well.
            if (wasMaximized && ownFrame && !normalBounds.IsEmpty)
            {
                wasMaximized = false;
                Rectangle keep = normalBounds;
                BeginInvoke((Action)delegate
                {
                    RestoreNormal(keep);
                });
                return;
            }
            // Any other resize in the normal state becomes the new size to keep.
            wasMaximized = false;
            normalBounds = Bounds;
        }

        private void RestoreNormal(Rectangle keep)
        {
            // The call is skipped when the window has left the normal state in the meantime or
            // already has the kept bounds, so no extra resize is triggered.
            if (WindowState == FormWindowState.Normal && Bounds != keep)
                Native.SetWindowPos(
                    Handle, IntPtr.Zero,
                    keep.X, keep.Y, keep.Width, keep.Height,
                    SwpNoZOrder | SwpNoActivate);
        }

        private void ApplyLook()
        {
            // Light is a 243 grey and dark a 32 grey. The same colour fills the form, the view's
            // blank background and the toolbar, so no other colour shows while a page loads.
            Color bg = light
                ? Color.FromArgb(243, 243, 243)
                : Color.FromArgb(32, 32, 32);
            Color fg = light ? Color.FromArgb(27, 27, 27) : Color.White;
            BackColor = bg;
            view.DefaultBackgroundColor = bg;
            bar.BackColor = bg;
            bar.ForeColor = fg;
            // Before the handle exists, OnHandleCreated paints the frame instead.
            if (IsHandleCreated)
                PaintFrame();
        }

        private void PaintFrame()
        {
            int dark = light ? 0 : 1;
            // DWMWA_USE_IMMERSIVE_DARK_MODE is 20, on older builds 19.
            if (!Native.SetInt(Handle, 20, dark))
                Native.SetInt(Handle, 19, dark);
            // Builds from 22621 get one DWM attribute set, builds from 22000 up to 22620 get a
            // caption colour matching the background, and older builds get neither.
            int build = SystemLook.Build();
            if (build >= 22621)
                Native.SetInt(Handle, 38, 2);
            else if (build >= 22000)
                Native.SetInt(Handle, 35, light ? 0xF3F3F3 : 0x202020); // caption color
            // A frame-changed SetWindowPos makes Windows recalculate the non-client area with the
            // new attributes.
            Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                SwpNoMove | SwpNoSize | SwpNoZOrder |
                SwpNoActivate | SwpFrameChanged);
            // The frame is repainted by toggling its activation state.
            bool active = ReferenceEquals(Form.ActiveForm, this);
            // Sending the opposite state first and then the real one leaves the activation look as
            // it was.
            Native.SendMessage(Handle, WmNcActivate, new IntPtr(active ? 0 : 1), IntPtr.Zero);
            Native.SendMessage(Handle, WmNcActivate, new IntPtr(active ? 1 : 0), IntPtr.Zero);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Runs after base so the handle is valid; it applies the look chosen in the
            // constructor, before the handle existed.
            PaintFrame();
        }

        // A thin resize strip along the top, at the screen's scale.
        private int Edge()
        {
            // Example: at scale 1.5 this is round(6.0) = 6 pixels; at 1.25 it is round(5.0) = 5.
            return (int)Math.Round(4f * Native.ScaleAt(new Point(Left + 40, Top + 16)));
        }

        private void UpdateTopStrip()
        {
            // The strip exists only for the own frame in the normal state, so maximized and
            // full-screen windows have no top resize edge. It is form padding above the docked
            // controls, which WndProc turns into resize hit areas.
            int want = ownFrame && WindowState == FormWindowState.Normal && !fullScreen
                ? Edge() : 0;
            if (Padding.Top != want)
                Padding = new Padding(0, want, 0, 0);
        }

        // With its own frame the page's bar replaces the system caption.
        private void SetOwnFrame(bool on)
        {
            // Repeated messages with the same value do nothing.
            if (on == ownFrame)
                return;
            ownFrame = on;
            // The normal bounds are stored before the frame changes, so KeepNormalSize has a size
            // to return to.
            if (WindowState == FormWindowState.Normal)
                normalBounds = Bounds;
            UpdateTopStrip();
            // The frame-changed flag makes Windows send WM_NCCALCSIZE again, where the caption is
            // removed or restored according to ownFrame.
            Native.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                SwpNoMove | SwpNoSize | SwpNoZOrder |
                SwpNoActivate | SwpFrameChanged);
            TellWindowState();
        }

        // Tells the page whether the window is maximized and whose frame it has.
        private async void TellWindowState()
        {
            // Before the engine exists there is no page to tell; a later resize or frame change
            // repeats the call.
            if (view.CoreWebView2 == null)
                return;
            try
            {
                // Sets data-shell-max to 1 or 0 and data-shell-frame to own or system on the root
                // element, for the page's styles.
                await view.CoreWebView2.ExecuteScriptAsync(
                    "document.documentElement.setAttribute('data-shell-max','" +
                    (WindowState == FormWindowState.Maximized ? "1" : "0") + "');" +
                    "document.documentElement.setAttribute('data-shell-frame','" +
                    (ownFrame ? "own" : "system") + "');");
            }
            catch
            {
                // The page keeps its previous state.
            }
        }

        protected override void WndProc(ref Message m)
        {
            // With its own frame the window has no caption: the top of the
            // client area stays where the window begins.
            if (m.Msg == WmNcCalcSize && ownFrame && !fullScreen &&
                m.WParam != IntPtr.Zero)
            {
                // Only a nonzero wParam carries the full parameter block. The proposed top and
                // left are saved, then the default handler computes the usual client rectangle
                // with its borders.
                var param = (Native.NcCalcSizeParams)Marshal.PtrToStructure(
                    m.LParam, typeof(Native.NcCalcSizeParams));
                int proposedTop = param.R0.Top;
                int proposedLeft = param.R0.Left;
                base.WndProc(ref m);
                param = (Native.NcCalcSizeParams)Marshal.PtrToStructure(
                    m.LParam, typeof(Native.NcCalcSizeParams));
                // Only the top is replaced, so the side and bottom borders stay. A maximized
                // window hangs past the screen by its border width, so the horizontal inset is
                // added. Example: a proposed left and top of -8 and a computed left of 0 give a
                // top of -8 + (0 - -8) = 0, the screen's edge.
                param.R0.Top = proposedTop +
                    (WindowState == FormWindowState.Maximized
                        ? param.R0.Left - proposedLeft
                        : 0);
                Marshal.StructureToPtr(param, m.LParam, false);
                // Zero keeps the rectangle as written.
                m.Result = IntPtr.Zero;
                return;
            }
            // The top strip resizes the window, with the corners on both ends.
            if (m.Msg == WmNcHitTest && ownFrame && !fullScreen &&
                WindowState == FormWindowState.Normal)
            {
                // The default hit test runs first, and any result other than the client area, such
                // as a side border, stays.
                base.WndProc(ref m);
                if (m.Result.ToInt32() != HtClient)
                    return;
                // LParam holds the screen x in the low word and y in the high word as signed
                // 16-bit values, so positions on monitors left of or above the primary one stay
                // negative.
                int coords = unchecked((int)m.LParam.ToInt64());
                Point inWindow = PointToClient(new Point(
                    (short)(coords & 0xFFFF), (short)((coords >> 16) & 0xFFFF)));
                // Below the padding strip the click belongs to the page.
                if (inWindow.Y >= Padding.Top)
                    return;
                // Each corner spans twice the strip width from its side. With a 6-pixel strip, the
                // first and last 12 pixels resize diagonally.
                int zone = Edge() * 2;
                m.Result = new IntPtr(inWindow.X < zone ? HtTopLeft
                    : inWindow.X > ClientSize.Width - zone ? HtTopRight
                    : HtTop);
                return;
            }
            if (m.Msg == WmDpiChanged)
            {
                // LParam points to the rectangle suggested for the new DPI, and the low word of
                // WParam is the new DPI, so 144 gives a factor of 1.5.
                Native.Rect suggested = (Native.Rect)Marshal.PtrToStructure(
                    m.LParam, typeof(Native.Rect));
                SetMinimum((m.WParam.ToInt32() & 0xFFFF) / 96f);
                // The suggested rectangle is applied as it is, and the message does not go on to
                // the base handler.
                Native.SetWindowPos(
                    Handle, IntPtr.Zero,
                    suggested.Left, suggested.Top,
                    suggested.Right - suggested.Left, suggested.Bottom - suggested.Top,
                    SwpNoZOrder | SwpNoActivate);
                return;
            }
            if (m.Msg == WmSettingChange && m.LParam != IntPtr.Zero &&
                Marshal.PtrToStringUni(m.LParam) == "ImmersiveColorSet")
            {
                // The notification arrives before the registry holds the new
                // value, so the look is asked for after the queue drains.
                BeginInvoke((Action)OnSystemLook);
            }
            // Once the engine exists, every setting change rechecks the text scale, posted like
            // the colour change.
            if (m.Msg == WmSettingChange && view.CoreWebView2 != null)
            {
                // The text size may have changed.
                BeginInvoke((Action)ApplyTextScale);
            }
            base.WndProc(ref m);
        }

        // Windows switched between light and dark (or the accent changed).
        private async void OnSystemLook()
        {
            // The look comes from the system again and replaces any theme the page chose.
            light = SystemLook.Light();
            ApplyLook();
            if (view.CoreWebView2 == null)
                return;
            SchemeToPage();
            try
            {
                // The old script is removed before the new one is added, so new documents do not
                // run two versions. The new source also runs on the current page at once.
                if (shellScriptId != null)
                    view.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(shellScriptId);
                string source = ShellScript();
                shellScriptId = await view.CoreWebView2
                    .AddScriptToExecuteOnDocumentCreatedAsync(source);
                await view.CoreWebView2.ExecuteScriptAsync(source);
            }
            catch
            {
                // The next load brings the new accent.
            }
        }

        // The zoom the Windows text size is mapped to.
        private void ApplyTextScale()
        {
            double scale = SystemLook.TextScale();
            // An equal scale is skipped, so the zoom is not set again without need.
            if (scale == textScale)
                return;
            textScale = scale;
            view.ZoomFactor = scale;
        }

        // The page asked to go over the whole screen.
        private void SetFullScreen(bool want)
        {
            if (want == fullScreen)
                return;
            fullScreen = want;
            if (want)
            {
                // The prior state is kept for the way back. Going through Normal before Maximized
                // makes a window that was already maximized maximize again without its border, so
                // it covers the whole screen.
                beforeFullScreen = WindowState;
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
            }
            else
            {
                // The sizable border comes back before the old state is restored.
                FormBorderStyle = FormBorderStyle.Sizable;
                WindowState = beforeFullScreen;
            }
        }

        // The version to write into the page before it loads.
        private static string AppVersion()
        {
            try
            {
                string line = System.IO.File.ReadAllText(
                    System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                        "app\\VERSION")).Trim();
                return Regex.IsMatch(line, @"^\d+(\.\d+){1,3}$") ? line : "";
            }
            catch
            {
                return "";
            }
        }

        // The region taken from the Windows culture.
        private static string WindowsRegion()
        {
            try
            {
                // en-US and sr-Latn-RS pass; a name without a region part, such as en, gives an
                // empty string.
                string name = CultureInfo.CurrentCulture.Name;
                return Regex.IsMatch(name, @"^[A-Za-z]{2,3}(-[A-Za-z]{4})?-[A-Za-z]{2}$") ? name : "";
            }
            catch
            {
                return "";
            }
        }

        private void SchemeToPage()
        {
            try
            {
                view.CoreWebView2.Profile.PreferredColorScheme = light
                    ? CoreWebView2PreferredColorScheme.Light
                    : CoreWebView2PreferredColorScheme.Dark;
            }
            catch
            {
                // The page then keeps whatever choice it already had.
            }
        }

        // Marks every page as shown in the Windows shell and hands it the
        // accent colours, the setup flag, the region and the version before
        // any page code runs.
        private string ShellScript()
        {
            // The values are spliced into the script text. v holds CSS variable pairs that put()
            // writes as style properties on the root element. data-shell-setup is 1 only when a
            // setup value was given. When the script runs before the root element exists, a
            // MutationObserver on the document waits for it and disconnects after the first call.
            return "(function(){var v={" + SystemLook.AccentVars() + "};" +
                "function put(){var r=document.documentElement;" +
                "r.setAttribute('data-shell','windows');" +
                "r.setAttribute('data-shell-setup','" + (setup != null ? "1" : "0") + "');" +
                "r.setAttribute('data-shell-region','" + WindowsRegion() + "');" +
                "r.setAttribute('data-shell-version','" + AppVersion() + "');" +
                "r.setAttribute('data-shell-system','1');" +
                "for(var k in v)r.style.setProperty(k,v[k]);}" +
                "if(document.documentElement)put();else new MutationObserver(function(m,o)" +
                "{if(document.documentElement){o.disconnect();put();}}).observe(document,{childList:true});})();";
        }

        /// <summary>
        /// Adds a text-only button to the toolbar, in call order.
        /// </summary>
        private void Button(string text, EventHandler click)
        {
            var button = new ToolStripButton(text);
            button.DisplayStyle = ToolStripItemDisplayStyle.Text;
            button.Margin = new Padding(2, 0, 6, 0);
            button.Click += click;
            bar.Items.Add(button);
        }

        private async void OnLoad(object sender, EventArgs e)
        {
            try
            {
                // The engine's user data lives in a window folder under the launcher's profile
                // path.
                string profile = System.IO.Path.Combine(Launcher.Profile(), ".recadia\\window");
                CoreWebView2Environment environment =
                    await CoreWebView2Environment.CreateAsync(null, profile);
                await view.EnsureCoreWebView2Async(environment);
            }
            catch
            {
                // Any failure to start the engine marks the window failed and closes it before any
                // handlers are attached.
                failed = true;
                Close();
                return;
            }
            CoreWebView2 web = view.CoreWebView2;
            // Host objects, autofill, password saving, dev tools and the status bar are turned off
            // for every page.
            web.Settings.AreHostObjectsAllowed = false;
            web.Settings.IsPasswordAutosaveEnabled = false;
            web.Settings.IsGeneralAutofillEnabled = false;
            web.Settings.AreDevToolsEnabled = false;
            web.Settings.IsStatusBarEnabled = false;
            // The page marks its own bar as the caption through CSS app regions.
            try
            {
                web.Settings.IsNonClientRegionSupportEnabled = true;
            }
            catch
            {
                // An engine without the property: the bar stays ordinary.
            }
            // The colour scheme and the text zoom are set before the first navigation.
            SchemeToPage();
            ApplyTextScale();
            try
            {
                // Registered before the first Navigate, so the start page already gets the shell
                // attributes.
                shellScriptId = await web.AddScriptToExecuteOnDocumentCreatedAsync(ShellScript());
            }
            catch
            {
                // The pages then load without the shell marks.
            }
            // Handlers run in the order they were added, so the ready flags are cleared before
            // OnNavigation decides on the navigation.
            web.NavigationStarting += delegate { shellReady = false; goReady = false; };
            web.NavigationStarting += OnNavigation;
            web.NavigationCompleted += delegate
            {
                // The toolbar returns only if the page does not report its
                // shell within the timer's interval.
                barCheck.Stop();
                // The timer starts only while the page has not reported and the bar is still
                // hidden. Once shown, the bar stays until a shell-ready message.
                if (!shellReady && !bar.Visible)
                    barCheck.Start();
            };
            // A page element entering or leaving full screen drives the window's own full-screen
            // state.
            web.ContainsFullScreenElementChanged += delegate
            {
                SetFullScreen(view.CoreWebView2.ContainsFullScreenElement);
            };
            web.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs a)
            {
                // No popup window is created; the target goes through the same scheme filter as
                // outside links.
                a.Handled = true;
                OpenOutside(a.Uri);
            };
            web.WebMessageReceived += OnMessage;
            Toasts.Register();
            JumpList.Update(ru);
            // Navigates to the start address given to Create.
            Go(cabinet);
        }

        private void Go(string url)
        {
            // Ignored before the engine exists.
            if (view.CoreWebView2 != null)
                view.CoreWebView2.Navigate(url);
        }

        // Links that leave the window open in the default browser; other
        // schemes are dropped.
        private static void OpenOutside(string url)
        {
            Uri target;
            // Anything that is not an absolute http, https or mailto address is dropped without
            // notice.
            if (Uri.TryCreate(url, UriKind.Absolute, out target) &&
                (target.Scheme == "https" || target.Scheme == "http" || target.Scheme == "mailto"))
            {
                Launcher.OpenBrowser(target.AbsoluteUri);
            }
        }

        private static string Origin(Uri u)
        {
            // Gives the scheme, the host and any non-default port, without path or query. Local
            // origins therefore compare with their port, while default-port https origins compare
            // without one.
            return u.GetLeftPart(UriPartial.Authority);
        }

        // Only the local server and the cloud site stay inside the window;
        // everything else goes to the browser.  Sign-in pages go there too,
        // with a one-time challenge that brings the user back.
        private void OnNavigation(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri u;
            // The checks run in order. An address that cannot be parsed passes unchanged, as do
            // about, data and blob; other non-web schemes go outside.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u))
                return;
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob")
                return;
            if (u.Scheme != "https" && u.Scheme != "http")
            {
                e.Cancel = true;
                OpenOutside(e.Uri);
                return;
            }
            // Plain http to the loopback host stays inside on any port.
            if (u.Host == "127.0.0.1" && u.Scheme == "http")
                return;
            // Web pages off the cloud go to the browser.
            if (!IsCloud(u))
            {
                e.Cancel = true;
                OpenOutside(e.Uri);
                return;
            }
            if (SignInPage.IsMatch(u.AbsolutePath))
            {
                e.Cancel = true;
                // The next value is carried over still percent-encoded; without it the return goes
                // to the root, %2F.
                Match next = Regex.Match(u.Query, @"[?&]next=([^&#]+)");
                // A new verifier replaces any earlier one, so only the latest sign-in can
                // complete; the browser gets only its challenge.
                verifier = Random();
                signInOrigin = Origin(u);
                OpenOutside(signInOrigin + "/account/app/start?app_challenge=" + Challenge(verifier)
                    + "&next=" + (next.Success ? next.Groups[1].Value : "%2F"));
                // Posted so it runs after the navigation is cancelled; the waiting note then
                // replaces the window's content.
                BeginInvoke((Action)delegate { view.CoreWebView2.NavigateToString(WaitPage()); });
            }
        }

        private static bool IsCloud(Uri u)
        {
            string origin = Origin(u);
            // The built-in cloud origin is checked first.
            if (origin == "https://app.example")
                return true;
            // A site chosen in the saved settings counts as the cloud too.
            try
            {
                // A saved site matches by origin; a null or malformed saved value counts as no
                // match.
                string remembered = Launcher.SavedSite();
                return remembered != null && Origin(new Uri(remembered)) == origin;
            }
            catch
            {
                return false;
            }
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri source;
            // Messages from a source that cannot be parsed are ignored, and so are non-string
            // messages, whose read throws.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out source))
                return;
            string message;
            try
            {
                message = e.TryGetWebMessageAsString();
            }
            catch
            {
                return;
            }
            // The setup page may ask for a folder as well as the window's own pages.
            if (message == "pick-folder" && (IsSetup(source) || IsOwnPage(source)))
            {
                BeginInvoke((Action)PickFolder);
                return;
            }
            // Every other message needs a local or cloud page as its source.
            if (!IsOwnPage(source))
                return;
            if (message == "shell-ready")
            {
                // The page has its own shell, so the pending toolbar check stops and the bar
                // hides.
                shellReady = true;
                barCheck.Stop();
                bar.Visible = false;
                return;
            }
            if (message == "go-ready")
            {
                goReady = true;
                // A target waiting from a link is sent now through ToPage, which checks the
                // current page again.
                if (pendingGo != null)
                    BeginInvoke((Action)delegate { ToPage(pendingGo); });
                return;
            }
            if (message.StartsWith("notify:", StringComparison.Ordinal))
            {
                // The text after the prefix is parsed into fields, and each field is read with its
                // own length argument.
                var fields = PageMessage.Parse(message.Substring(7));
                string to = PageMessage.Text(fields, "to", 20);
                string title = PageMessage.Text(fields, "title", 120);
                string body = PageMessage.Text(fields, "body", 300);
                BeginInvoke((Action)delegate
                {
                    // A toast only when the window is not in front.
                    if (!ReferenceEquals(Form.ActiveForm, this) || WindowState == FormWindowState.Minimized)
                        Toasts.Show(title, body, to);
                });
                return;
            }
            if (message.StartsWith("share:", StringComparison.Ordinal))
            {
                var fields = PageMessage.Parse(message.Substring(6));
                string title = PageMessage.Text(fields, "title", 200);
                string body = PageMessage.Text(fields, "text", 8000);
                // The share sheet opens on the UI thread with the window's handle.
                BeginInvoke((Action)delegate { Sharing.Show(Handle, title, body); });
                return;
            }
            if (message == "frame-ready")
            {
                // Frame changes are posted to run after this handler returns.
                BeginInvoke((Action)delegate { SetOwnFrame(true); });
                return;
            }
            if (message == "frame-off")
            {
                BeginInvoke((Action)delegate { SetOwnFrame(false); });
                return;
            }
            if (message == "window-minimize")
            {
                BeginInvoke((Action)delegate { Native.ShowWindow(Handle, SwMinimize); });
                return;
            }
            if (message == "window-maximize")
            {
                BeginInvoke((Action)delegate
                {
                    // Toggles: a zoomed window is restored, and any other window is maximized.
                    Native.ShowWindow(Handle, Native.IsZoomed(Handle) ? SwRestore : SwMaximize);
                });
                return;
            }
            if (message == "window-close")
            {
                BeginInvoke((Action)Close);
                return;
            }
            if (message == "theme-dark" || message == "theme-light")
            {
                // The page's theme overrides the system look until the next system colour change;
                // only an actual change repaints.
                bool lightWanted = message == "theme-light";
                if (lightWanted != light)
                {
                    light = lightWanted;
                    ApplyLook();
                }
                return;
            }
            if (message == "fullscreen")
            {
                // Toggles the state, which the page's full-screen element also drives.
                BeginInvoke((Action)delegate { SetFullScreen(!fullScreen); });
                return;
            }
            // Setup calls are relayed only when a setup value was given to the window.
            if (message.StartsWith("local:", StringComparison.Ordinal) && setup != null)
                LocalCall(message.Substring(6));
        }

        // The page's call to the local setup server: "id|path|body".  The
        // answer goes back as "local-reply:id|status|body".
        private void LocalCall(string message)
        {
            // Example: a1|state| becomes a GET of /setup/state, and any other path becomes a POST
            // with the body. The id is 1 to 40 letters or digits, the path 1 to 20 lowercase
            // letters or hyphens, and the body up to 10000 characters, which may span lines. Any
            // other message is ignored.
            Match call = Regex.Match(message, @"^([A-Za-z0-9]{1,40})\|([a-z-]{1,20})\|(.{0,10000})$",
                RegexOptions.Singleline);
            if (!call.Success)
                return;
            string id = call.Groups[1].Value;
            string path = call.Groups[2].Value;
            string body = call.Groups[3].Value;
            string token = Launcher.WindowToken();
            // Without a window token nothing is sent, and the page gets no reply.
            if (token == null)
                return;
            string origin = "http://127.0.0.1:" + port;
            // The request runs on a pool thread, so the UI thread never waits through the
            // 20-second timeout.
            ThreadPool.QueueUserWorkItem(delegate
            {
                int status = 0;
                string text = "{}";
                try
                {
                    bool read = path == "state";
                    var request = (HttpWebRequest)WebRequest.Create(origin + "/setup/" + path);
                    request.Method = read ? "GET" : "POST";
                    request.Timeout = 20000;
                    // With no proxy, the request goes straight to the loopback server.
                    request.Proxy = null;
                    // The token travels as a cookie; posts also carry the setup header and the
                    // local origin.
                    request.Headers["Cookie"] = "mk_window=" + token;
                    if (!read)
                    {
                        request.Headers["X-Recadia-Setup"] = "1";
                        request.Headers["Origin"] = origin;
                        request.ContentType = "application/json";
                        // An empty body is sent as {}.
                        byte[] bytes = Encoding.UTF8.GetBytes(body.Length > 0 ? body : "{}");
                        using (System.IO.Stream stream = request.GetRequestStream())
                        {
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                    HttpWebResponse response;
                    try
                    {
                        response = (HttpWebResponse)request.GetResponse();
                    }
                    catch (WebException error)
                    {
                        // An HTTP error status still carries a response, whose status and body are
                        // passed on. Only failures without a response reach the outer catch.
                        response = error.Response as HttpWebResponse;
                        if (response == null)
                            throw;
                    }
                    using (response)
                    using (var reader = new System.IO.StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    {
                        status = (int)response.StatusCode;
                        text = reader.ReadToEnd();
                    }
                }
                catch
                {
                    // Network failures, timeouts and read errors all reply with status 0 and {}.
                    status = 0;
                    text = "{}";
                }
                // Example: local-reply:a1|200| followed by the server's body.
                string reply = "local-reply:" + id + "|" + status + "|" + text;
                try
                {
                    // BeginInvoke from the pool thread throws once the window handle is gone; the
                    // catch below takes that case.
                    BeginInvoke((Action)delegate
                    {
                        Uri current;
                        if (view.CoreWebView2 == null ||
                            !Uri.TryCreate(view.CoreWebView2.Source, UriKind.Absolute, out current))
                            return;
                        // The reply goes only to the page shown when the answer arrives, and only
                        // while that page is still local or cloud.
                        if (IsOwnPage(current))
                            view.CoreWebView2.PostWebMessageAsString(reply);
                    });
                }
                catch
                {
                    // The window is already gone.
                }
            });
        }

        private bool IsOwnPage(Uri u)
        {
            // Local pages must use http on this exact port; cloud pages must use https, even when
            // the saved site is http.
            if (u.Scheme == "http" && Origin(u) == "http://127.0.0.1:" + port)
                return true;
            return u.Scheme == "https" && IsCloud(u);
        }

        // Asks for a folder, first from the desktop and, where that root is
        // refused, from the computer.
        private void PickFolder()
        {
            // The result stays folder-failed only when every root throws
            // InvalidOperationException.
            string result = "folder-failed";
            Environment.SpecialFolder[] roots =
                { Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyComputer };
            foreach (Environment.SpecialFolder root in roots)
            {
                try
                {
                    using (var dialog = new FolderBrowserDialog())
                    {
                        dialog.RootFolder = root;
                        dialog.ShowNewFolderButton = true;
                        // A cancel ends the loop; the other root is tried only after an exception.
                        if (dialog.ShowDialog(this) != DialogResult.OK)
                        {
                            result = "folder-cancel";
                            break;
                        }
                        result = "folder:" + dialog.SelectedPath;
                        break;
                    }
                }
                catch (InvalidOperationException)
                {
                    // The next root is tried.
                }
            }
            Uri current;
            // The result goes to the page that is current when the dialog closes, as long as it is
            // still the setup page or an own page.
            if (view.CoreWebView2 == null ||
                !Uri.TryCreate(view.CoreWebView2.Source, UriKind.Absolute, out current))
                return;
            if (IsSetup(current) || IsOwnPage(current))
                view.CoreWebView2.PostWebMessageAsString(result);
        }

        private bool IsSetup(Uri u)
        {
            // An exact path match: /setup/ and /setup/x do not count.
            return Origin(u) == "http://127.0.0.1:" + port && u.AbsolutePath == "/setup";
        }

        // A second launch: a link to a page, or the return from the sign-in
        // in the browser.
        private void OnCall(string message)
        {
            // The window comes forward for every second launch, whatever the message.
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Activate();
            // A page link takes precedence over a sign-in return.
            string to = Routes.FromLink(message);
            if (to != null)
            {
                ToPage(to);
                return;
            }
            // A sign-in return counts only while a verifier waits and the message is an open link,
            // compared without case.
            if (verifier == null || !message.StartsWith("recadia://open", StringComparison.OrdinalIgnoreCase))
                return;
            Match path = Regex.Match(message, @"[?&]path=([^&#]+)");
            if (!path.Success)
                return;
            // The path is unescaped once and must be exactly the exchange path with a single code
            // parameter, so no other page or parameter can be reached this way.
            string landing = Uri.UnescapeDataString(path.Groups[1].Value);
            if (!Regex.IsMatch(landing, @"^/account/app/exchange\?code=[A-Za-z0-9._~%-]+$"))
                return;
            // The verifier is used once.
            string address = signInOrigin + landing + "&verifier=" + verifier;
            verifier = null;
            // The exchange page opens inside the window with the code and the verifier the
            // challenge was made from.
            Go(address);
        }

        // The page is asked to go there once it is ready; until then the
        // target waits.
        private void ToPage(string to)
        {
            Uri current;
            // The page gets go: plus the target only when it has reported go-ready since the last
            // navigation start and is still a local or cloud page.
            if (goReady && view.CoreWebView2 != null &&
                Uri.TryCreate(view.CoreWebView2.Source, UriKind.Absolute, out current) &&
                IsOwnPage(current))
            {
                pendingGo = null;
                view.CoreWebView2.PostWebMessageAsString("go:" + to);
                return;
            }
            // Otherwise the newest target replaces any older waiting one.
            pendingGo = to;
        }

        // Shown while the sign-in is open in the browser.
        private string WaitPage()
        {
            string text = ru
                ? "Вход открыт в браузере на сайте Recadia. После входа вы вернётесь сюда. Если страница не открылась, нажмите «Кабинет»."
                : "Sign-in is open in your browser on the Recadia site. After it you come back here. If the page did not open, press “Account”.";
            // The color-scheme meta lets the engine's light or dark preference style the note; the
            // text is appended to the body.
            return "<!doctype html><meta charset=utf-8><meta name=color-scheme content='light dark'><body style=\"font:18px/1.5 'Segoe UI',sans-serif;max-width:34rem;margin:20vh auto;padding:0 20px;text-align:center\">" + text;
        }

        private static string Url64(byte[] bytes)
        {
            // Base64url without padding: 32 bytes make 44 base64 characters ending in one =, which
            // leaves 43.
            return Convert.ToBase64String(bytes)
                .TrimEnd(new[] { '=' }).Replace('+', '-').Replace('/', '_');
        }

        private static string Random()
        {
            // 32 bytes from the cryptographic generator, so each verifier is 43 characters long.
            byte[] bytes = new byte[32];
            using (System.Security.Cryptography.RandomNumberGenerator generator =
                       System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                generator.GetBytes(bytes);
            }
            return Url64(bytes);
        }

        private static string Challenge(string v)
        {
            // The challenge is the SHA-256 of the verifier's ASCII text in base64url, in the PKCE
            // S256 form. The browser sees only this value, and the verifier follows later with the
            // code.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                return Url64(sha.ComputeHash(Encoding.ASCII.GetBytes(v)));
            }
        }
    }
}
