/*
 * A stand-in for the local Recadia server (part of the larger product, not in this repository), for
 * running Recadia here. "server.exe PORT" listens on http://127.0.0.1:PORT/, writes a fresh window
 * token to PROFILE/.recadia/window-token and keeps the setup answers in PROFILE/.recadia/autosave.json.
 * It serves only what Recadia calls: /running, the setup page, its state and saves, and /stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace RecadiaServer {
//one listener, one request at a time
static class Server
{
    static readonly UTF8Encoding utf8=new UTF8Encoding(false);
    static readonly JavaScriptSerializer json=new JavaScriptSerializer();
    static string data,token,origin;

    const string Page=@"<!DOCTYPE html>
<html><head><meta charset=""utf-8""><title>Recadia setup</title></head>
<body style=""font-family:sans-serif;margin:2em"">
<h1>Recadia setup</h1>
<form id=""f"">The address of your site: <input id=""u"" type=""url"" size=""40"" placeholder=""https://""> <button>Save</button></form>
<p id=""s""></p>
<script>
var w=window.chrome&&window.chrome.webview;
document.getElementById('f').onsubmit=function(e){
  e.preventDefault();
  if(!w){ document.getElementById('s').textContent='Open this page in Recadia.'; return; }
  w.postMessage('local:1|site|'+JSON.stringify({url:document.getElementById('u').value}));
};
if(w) w.addEventListener('message',function(e){
  if(String(e.data).indexOf('local-reply:1|')==0) document.getElementById('s').textContent='Saved.';
});
</script>
</body></html>";

    static int Main(string[] args)
    {
        int port;
        if(args.Length!=1||!int.TryParse(args[0],out port)||port<1||port>65535){
            Console.Error.WriteLine("usage: server.exe PORT");
            return 2;
        }
        data=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),".recadia");
        Directory.CreateDirectory(data);
        var bytes=new byte[16];
        using(var rng=new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
        token=BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();
        File.WriteAllText(Path.Combine(data,"window-token"),token,utf8);
        origin="http://127.0.0.1:"+port;

        var listener=new HttpListener();
        listener.Prefixes.Add(origin+"/");
        listener.Start();
        Console.Error.WriteLine("server: listening on "+origin);
        bool stop=false;
        while(!stop){
            var context=listener.GetContext();
            // Mono has already answered some requests itself, e.g. 411 for a POST without a length
            try{ stop=Handle(context); }
            catch(Exception e){ Log(context.Request.HttpMethod,context.Request.Url.AbsolutePath,"failed: "+e.GetType().Name); }
        }
        listener.Stop();
        return 0;
    }

    //answers one request; true when the server should end
    static bool Handle(HttpListenerContext context)
    {
        var q=context.Request;
        string method=q.HttpMethod,path=q.Url.AbsolutePath;
        bool get=method=="GET",post=method=="POST";
        bool allowed=Cookie(q)==token;
        int status;
        if(get&&path=="/running")
            status=Send(context,200,"text/plain",SetupPending()?"setup":"ready");
        else if(get&&path=="/setup")
            status=Send(context,200,"text/html",Page);
        else if(get&&path=="/setup/state")
            status=allowed?Send(context,200,"application/json",json.Serialize(Load())):Deny(context);
        else if(post&&Regex.IsMatch(path,"^/setup/[a-z-]+$")){
            // a save needs the token, the setup header and our own origin
            if(!allowed||q.Headers["X-Recadia-Setup"]!="1"||q.Headers["Origin"]!=origin)
                status=Deny(context);
            else{
                string body;
                using(var reader=new StreamReader(q.InputStream,utf8)) body=reader.ReadToEnd();
                Dictionary<string,object> fields=null;
                try{ fields=json.DeserializeObject(body) as Dictionary<string,object>; }catch(ArgumentException){}
                if(fields==null)
                    status=Send(context,400,"application/json","{\"error\":\"a JSON object is needed\"}");
                else{
                    var state=Load();
                    foreach(var field in fields) state[field.Key]=field.Value;
                    string text=json.Serialize(state);
                    File.WriteAllText(Path.Combine(data,"autosave.json"),text,utf8);
                    status=Send(context,200,"application/json",text);
                }
            }
        }
        else if(post&&path=="/stop"){
            status=allowed?Send(context,200,"text/plain","stopping"):Deny(context);
            Log(method,path,status);
            return status==200;
        }
        else
            status=Send(context,404,"text/plain","not found");
        Log(method,path,status);
        return false;
    }

    static void Log(string method,string path,object status)
    {
        Console.Error.WriteLine(method+" "+path+" "+status);
    }

    //the mk_window cookie, or null
    static string Cookie(HttpListenerRequest q)
    {
        string header=q.Headers["Cookie"];
        if(header==null) return null;
        foreach(string part in header.Split(';')){
            string p=part.Trim();
            if(p.StartsWith("mk_window=",StringComparison.Ordinal)) return p.Substring(10);
        }
        return null;
    }

    //the saved object; empty when there is none or it cannot be read
    static Dictionary<string,object> Load()
    {
        string file=Path.Combine(data,"autosave.json");
        try{
            if(File.Exists(file)){
                var state=json.DeserializeObject(File.ReadAllText(file,utf8)) as Dictionary<string,object>;
                if(state!=null) return state;
            }
        }catch(ArgumentException){}
        return new Dictionary<string,object>();
    }

    //pending until a non-empty url is saved
    static bool SetupPending()
    {
        object url;
        return !(Load().TryGetValue("url",out url)&&url is string&&((string)url).Length>0);
    }

    static int Deny(HttpListenerContext context){ return Send(context,403,"text/plain","forbidden"); }

    static int Send(HttpListenerContext context,int status,string type,string text)
    {
        var a=context.Response;
        byte[] bytes=utf8.GetBytes(text);
        a.StatusCode=status;
        a.ContentType=type+"; charset=utf-8";
        a.ContentLength64=bytes.Length;
        a.OutputStream.Write(bytes,0,bytes.Length);
        a.OutputStream.Close();
        return status;
    }
}
}
