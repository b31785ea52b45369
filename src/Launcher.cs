/*
 * The program's start. A launch first hands its command to a Recadia that already runs and ends
 * when that one took it; otherwise it makes sure the local server answers, starting it from the
 * app folder when nothing does, and keeps the tray icon until quit or stop. It also knows the
 * links the window opens, the browser, the profile and the window's token.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace Recadia {
static class Launcher
{
    //the local server's port on 127.0.0.1
    public const int Port=47815;

    [STAThread]
    public static void Main(string[] args)
    {
        bool background=Array.IndexOf(args,"--background")>=0;
        bool quit=Array.IndexOf(args,"--quit")>=0;
        string link=Array.Find(args,a=>a.StartsWith("recadia://",StringComparison.OrdinalIgnoreCase));
        if(WindowLink.Send(Port,link??(quit?"quit":background?"tray":"show"))) return;
        if(quit) return;
        string running=Running(Port);
        if(running==null){
            Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"app\\server.exe"),Port.ToString()){UseShellExecute=false});
            for(int i=0;i<100&&running==null;i++){
                Thread.Sleep(100);
                running=Running(Port);
            }
        }
        Resident.Run(Port,running,background,Routes.FromLink(link));
    }

    //"setup" while the server's setup is pending, "ready" after it, null when nothing answers
    public static string Running(int port)
    {
        try{
            using(var client=new WebClient{Proxy=null}) return client.DownloadString("http://127.0.0.1:"+port+"/running").Trim();
        }catch(WebException){
            return null;
        }
    }

    public static void WindowLinks(int port,string running,out string cabinet,out string setup)
    {
        cabinet=SavedSite()??"https://app.example";
        setup=running=="setup"?"http://127.0.0.1:"+port+"/setup":null;
    }

    //the site saved as "url" in the profile's settings, null when there is none
    public static string SavedSite()
    {
        try{
            string json=File.ReadAllText(Path.Combine(Profile(),".recadia\\autosave.json"));
            Match remembered=Regex.Match(json,"\"url\"\\s*:\\s*\"([^\"]+)\"");
            return remembered.Success?remembered.Groups[1].Value:null;
        }catch{
            return null;
        }
    }

    public static void OpenBrowser(string url)
    {
        try{
            // Mono cannot shell-execute a link on Unix, so the desktop's opener gets it there.
            if(Environment.OSVersion.Platform==PlatformID.Unix) Process.Start(new ProcessStartInfo("xdg-open","\""+url+"\""){UseShellExecute=false});
            else Process.Start(url);
        }catch{}
    }

    //the menu's stop, also for a server an earlier launch started
    public static void StopServer()
    {
        try{
            var request=(HttpWebRequest)WebRequest.Create("http://127.0.0.1:"+Port+"/stop");
            request.Method="POST";
            request.Proxy=null;
            request.ContentLength=0;
            request.Headers["Cookie"]="mk_window="+WindowToken();
            request.GetResponse().Close();
        }catch{}
    }

    public static string Profile()
    {
        return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    //the token the running server gave the window, sent as the mk_window cookie
    public static string WindowToken()
    {
        try{
            string token=File.ReadAllText(Path.Combine(Profile(),".recadia\\window-token")).Trim();
            return token.Length>0?token:null;
        }catch{
            return null;
        }
    }
}
}
