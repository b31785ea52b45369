/*
 * A stand-in for the Microsoft.Web.WebView2 package (the WinForms control and its core), used where
 * the engine does not exist. It runs nothing real: it fetches no page and runs no script. It keeps
 * an address and a history, raises the navigation events on the calling thread, and logs what the
 * host does to the page, on its own surface and on stdout. A person (or a test) plays the page by
 * typing lines into the box at the bottom, which PageDoes reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
//the engine's installation and its user data folder
public sealed class CoreWebView2Environment
{
    internal readonly string UserDataFolder;
    CoreWebView2Environment(string userDataFolder){UserDataFolder=userDataFolder;}

    //the installed engine's version; here always present
    public static string GetAvailableBrowserVersionString()
    {
        return "stand-in";
    }

    //makes the user data folder, off the caller's thread as the engine does; a folder that can't be made fails the task
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder=null,string userDataFolder=null)
    {
        if(userDataFolder==null) userDataFolder=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,AppDomain.CurrentDomain.FriendlyName+".WebView2");
        return Task.Run(()=>{
            Directory.CreateDirectory(userDataFolder);
            return new CoreWebView2Environment(userDataFolder);
        });
    }
}

//the settings the host turns on and off; nothing reads them here
public sealed class CoreWebView2Settings
{
    internal CoreWebView2Settings(){}
    public bool AreHostObjectsAllowed{get;set;}=true;
    public bool IsPasswordAutosaveEnabled{get;set;}
    public bool IsGeneralAutofillEnabled{get;set;}=true;
    public bool AreDevToolsEnabled{get;set;}=true;
    public bool IsStatusBarEnabled{get;set;}=true;
    public bool IsNonClientRegionSupportEnabled{get;set;}
}

public enum CoreWebView2PreferredColorScheme{Auto,Light,Dark}

public sealed class CoreWebView2Profile
{
    internal CoreWebView2Profile(){}
    public CoreWebView2PreferredColorScheme PreferredColorScheme{get;set;}
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
{
    internal CoreWebView2NavigationStartingEventArgs(string uri){Uri=uri;}
    public string Uri{get;}
    public bool Cancel{get;set;}
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(){}
}

public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    readonly string message;
    internal CoreWebView2WebMessageReceivedEventArgs(string source,string message){Source=source;this.message=message;}
    public string Source{get;}
    public string TryGetWebMessageAsString(){return message;}
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    internal CoreWebView2NewWindowRequestedEventArgs(string uri){Uri=uri;}
    public string Uri{get;}
    public bool Handled{get;set;}
}

//the page: an address and a back history; every change is logged through write
public sealed class CoreWebView2
{
    readonly Action<string> write;
    readonly Stack<string> back=new Stack<string>();
    bool started;
    int scripts;

    internal CoreWebView2(Action<string> write){this.write=write;}

    public CoreWebView2Settings Settings{get;}=new CoreWebView2Settings();
    public CoreWebView2Profile Profile{get;}=new CoreWebView2Profile();
    public string Source{get;private set;}="about:blank";
    public bool CanGoBack{get{return back.Count>0;}}
    public bool ContainsFullScreenElement{get;private set;}

    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<object> ContainsFullScreenElementChanged;

    public void Navigate(string uri)
    {
        Go(uri,true,"navigated to "+uri,null);
    }

    //the document is shown at about:blank
    public void NavigateToString(string htmlContent)
    {
        Go("about:blank",true,"navigated to about:blank","document shown: "+Short(htmlContent));
    }

    public void GoBack()
    {
        if(back.Count==0) return;
        string uri=back.Pop();
        if(!Go(uri,false,"went back to "+uri,null)) back.Push(uri);
    }

    public void Reload()
    {
        Go(Source,false,"reloaded "+Source,null);
    }

    //the script is not run; the result is undefined, as JSON
    public Task<string> ExecuteScriptAsync(string javaScript)
    {
        write("script run: "+javaScript);
        return Task.FromResult("null");
    }

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
    {
        string id=(++scripts).ToString();
        write("script added ("+id+"): "+javaScript);
        return Task.FromResult(id);
    }

    public void RemoveScriptToExecuteOnDocumentCreated(string id)
    {
        write("script removed ("+id+")");
    }

    public void PostWebMessageAsString(string webMessageAsString)
    {
        write("message posted to the page: "+webMessageAsString);
    }

    //starting may cancel it; otherwise the address changes and completed follows
    bool Go(string uri,bool push,string line,string more)
    {
        var starting=new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this,starting);
        if(starting.Cancel){
            write("navigation cancelled: "+uri);
            return false;
        }
        if(push&&started) back.Push(Source);
        started=true;
        Source=uri;
        write(line);
        if(more!=null) write(more);
        NavigationCompleted?.Invoke(this,new CoreWebView2NavigationCompletedEventArgs());
        return true;
    }

    //what the page itself does, from WebView2.PageDoes
    internal void PageOpens(string uri)
    {
        NewWindowRequested?.Invoke(this,new CoreWebView2NewWindowRequestedEventArgs(uri));
    }

    internal void PageTogglesFullScreen()
    {
        ContainsFullScreenElement=!ContainsFullScreenElement;
        ContainsFullScreenElementChanged?.Invoke(this,null);
    }

    internal void PagePosts(string message)
    {
        WebMessageReceived?.Invoke(this,new CoreWebView2WebMessageReceivedEventArgs(Source,message));
    }

    //one line of at most 80 characters
    static string Short(string text)
    {
        text=(text??"").Replace("\r"," ").Replace("\n"," ");
        return text.Length>80?text.Substring(0,80)+"...":text;
    }
}
}

namespace Microsoft.Web.WebView2.WinForms {
using Microsoft.Web.WebView2.Core;

//the control: the address on top, the log in the middle, the page's line at the bottom
public class WebView2 : Control
{
    readonly Label address=new Label{UseMnemonic=false};
    readonly TextBox log=new TextBox();
    readonly TextBox input=new TextBox();

    public WebView2()
    {
        log.Multiline=true;
        log.ReadOnly=true;
        log.ScrollBars=ScrollBars.Vertical;
        log.Dock=DockStyle.Fill;
        address.Dock=DockStyle.Top;
        address.Text="(no page)";
        var bottom=new Panel{Dock=DockStyle.Bottom,Height=input.PreferredHeight};
        input.Dock=DockStyle.Fill;
        input.KeyDown+=OnKey;
        bottom.Controls.Add(input);
        bottom.Controls.Add(new Label{Text="page:",AutoSize=true,Dock=DockStyle.Left});
        //the fill control is added first, so it takes the space the others leave
        Controls.Add(log);
        Controls.Add(address);
        Controls.Add(bottom);
    }

    public Color DefaultBackgroundColor{get;set;}=Color.White;
    public double ZoomFactor{get;set;}=1;
    public CoreWebView2 CoreWebView2{get;private set;}

    //the text of the log, for tests
    public string Log{get{return log.Text;}}

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment=null)
    {
        if(CoreWebView2==null){
            CoreWebView2=new CoreWebView2(Write);
            CoreWebView2.NavigationCompleted+=(s,e)=>address.Text=CoreWebView2.Source;
        }
        return Task.FromResult(0);
    }

    //one line of what the page does: href URL, open URL, fullscreen-element, or a message it posts
    public void PageDoes(string line)
    {
        if(CoreWebView2==null||string.IsNullOrEmpty(line)) return;
        if(line.StartsWith("href ",StringComparison.Ordinal)) CoreWebView2.Navigate(line.Substring(5).Trim());
        else if(line.StartsWith("open ",StringComparison.Ordinal)) CoreWebView2.PageOpens(line.Substring(5).Trim());
        else if(line.Trim()=="fullscreen-element") CoreWebView2.PageTogglesFullScreen();
        else CoreWebView2.PagePosts(line);
    }

    void OnKey(object sender,KeyEventArgs e)
    {
        if(e.KeyCode!=Keys.Enter) return;
        e.SuppressKeyPress=true;
        string line=input.Text;
        input.Clear();
        PageDoes(line);
    }

    //to the log and to stdout
    void Write(string line)
    {
        log.AppendText(line+Environment.NewLine);
        Console.Out.WriteLine("webview2: "+line);
        Console.Out.Flush();
    }
}
}
