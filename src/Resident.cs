/*
 * Keeps a tray icon for the program's life and owns at most one main window. Run starts listening
 * on the port, and Post moves each incoming message to the UI thread through a hidden control.
 * OnMessage then quits, shows or routes the message. Open reuses a live window or creates one, and
 * falls back to the browser when creation fails or a failed window closes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Recadia {
//the tray icon that stays while the server runs, and owns the window
sealed class Resident : ApplicationContext
{
    readonly int port;
    readonly string running;
    MainWindow window;
    readonly bool ru=CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="ru";
    /// <summary>
    /// Created in the constructor so that BeginInvoke from the listener thread targets a handle
    /// owned by the UI thread.
    /// </summary>
    readonly Control invoker=new Control();
    readonly NotifyIcon icon=new NotifyIcon();

    public static void Run(int port,string running,bool background,string go)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        using(var resident=new Resident(port,running)){
            // Listening starts before Application.Run, so early messages wait in the invoker's
            // queue until the loop pumps them.
            WindowLink.Listen(port,resident.Post);
            if(!background) resident.Open(go);
            Application.Run(resident);
        }
    }

    Resident(int port,string running)
    {
        this.port=port;
        this.running=running;
        invoker.CreateControl();
        try{
            icon.Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }catch{
            icon.Icon=SystemIcons.Application;
        }
        icon.Text=ru?"Recadia работает":"Recadia is running";

        var menu=new ContextMenuStrip();
        var open=menu.Items.Add(ru?"Открыть Recadia":"Open Recadia",null,(s,e)=>Open(null));
        open.Font=new Font(open.Font,FontStyle.Bold);
        menu.Items.Add(ru?"Новая задача":"New task",null,(s,e)=>Open("new-task"));
        menu.Items.Add(ru?"Входящие":"Inbox",null,(s,e)=>Open("inbox"));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(ru?"Остановить Recadia":"Stop Recadia",null,(s,e)=>Stop());
        icon.ContextMenuStrip=menu;

        icon.MouseClick+=(s,e)=>{ if(e.Button==MouseButtons.Left) Open(null); };
        icon.Visible=true;
    }

    //messages arrive on another thread
    void Post(string message)
    {
        try{
            // Exceptions, for example from an already disposed invoker at shutdown, are swallowed
            // so the listener thread never sees them.
            invoker.BeginInvoke(new Action(()=>OnMessage(message)));
        }catch{}
    }

    void OnMessage(string message)
    {
        if(message=="quit"){ Quit(); return; }
        if(message=="tray") return;
        if(message=="show"){ Open(null); return; }
        // For a new window, a non-link or unknown page gives null, which Open treats like show. A
        // live window instead gets the raw message.
        string go=Routes.FromLink(message);
        if(WindowOpen()){ window.Call(message); return; }
        Open(go);
    }

    bool WindowOpen()
    {
        return window!=null&&!window.IsDisposed;
    }

    void Open(string go)
    {
        if(WindowOpen()){
            window.Call(go!=null?"recadia://go?to="+go:"show");
            return;
        }
        string cabinet,setup;
        Launcher.WindowLinks(port,running,out cabinet,out setup);
        var w=MainWindow.Create(port,cabinet,setup,go);
        if(w==null){
            // No window could be made, so the setup link opens in the browser, or the cabinet link
            // when setup is null.
            Launcher.OpenBrowser(setup??cabinet);
            return;
        }
        window=w;
        w.FormClosed+=(s,e)=>{
            bool failed=w.Failed;
            // The field is cleared only if it still points at this window, so a newer window stays
            // tracked.
            if(window==w) window=null;
            w.Dispose();
            if(failed) Launcher.OpenBrowser(setup??cabinet);
        };
        w.Show();
        w.Activate();
    }

    //the menu's stop: the server goes too
    void Stop()
    {
        icon.Visible=false;
        if(WindowOpen()) window.Close();
        Launcher.StopServer();
        ExitThread();
    }

    /// <summary>
    /// Works like Stop but leaves the server running, and it is reached by the quit message.
    /// </summary>
    void Quit()
    {
        icon.Visible=false;
        if(WindowOpen()) window.Close();
        ExitThread();
    }

    protected override void Dispose(bool disposing)
    {
        if(disposing){
            icon.Visible=false;
            icon.Dispose();
            invoker.Dispose();
        }
        base.Dispose(disposing);
    }
}
}
