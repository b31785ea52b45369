/*
 * A stand-in for the few Windows Runtime types Toasts.cs and Sharing.cs use, since no package
 * serves them for net48 here. It runs nothing real: a toast is printed on stdout as one line, and
 * the share types only hold their values (under Mono the share sheet is never reached).
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Windows.Foundation {
public delegate void TypedEventHandler<TSender,TResult>(TSender sender,TResult args);
}

namespace Windows.Data.Xml.Dom {
//parsing is System.Xml's
public sealed class XmlDocument
{
    internal readonly System.Xml.XmlDocument Dom=new System.Xml.XmlDocument();

    public void LoadXml(string xml)
    {
        Dom.LoadXml(xml);
    }
}
}

namespace Windows.UI.Notifications {
using Windows.Data.Xml.Dom;

public static class ToastNotificationManager
{
    public static ToastNotifier CreateToastNotifier(string applicationId)
    {
        return new ToastNotifier(applicationId);
    }
}

public sealed class ToastNotification
{
    internal readonly XmlDocument Content;
    public ToastNotification(XmlDocument content){Content=content;}
    public string Tag{get;set;}
    public string Group{get;set;}
}

//shows a toast as one line on stdout; the same app, tag and group replace an earlier toast
public sealed class ToastNotifier
{
    static readonly Dictionary<string,ToastNotification> shown=new Dictionary<string,ToastNotification>();
    readonly string app;

    internal ToastNotifier(string app){this.app=app;}

    public void Show(ToastNotification notification)
    {
        var dom=notification.Content.Dom;
        var texts=new List<string>();
        foreach(XmlNode text in dom.GetElementsByTagName("text")) texts.Add(text.InnerText.Replace("\r"," ").Replace("\n"," "));
        string launch=dom.DocumentElement.GetAttribute("launch");
        string head="toast";
        if(!string.IsNullOrEmpty(notification.Tag)){
            string key=app+"|"+notification.Tag+"/"+notification.Group;
            if(shown.ContainsKey(key)) head="toast (replaces "+notification.Tag+"/"+notification.Group+")";
            shown[key]=notification;
        }
        Console.Out.WriteLine(head+": "+string.Join(" | ",texts)+(launch.Length>0?" -> "+launch:""));
        Console.Out.Flush();
    }
}
}

namespace Windows.ApplicationModel.DataTransfer {
using Windows.Foundation;

//the share source of a window; nothing raises DataRequested here
public sealed class DataTransferManager
{
    TypedEventHandler<DataTransferManager,DataRequestedEventArgs> requested;
    DataTransferManager(){}
    public event TypedEventHandler<DataTransferManager,DataRequestedEventArgs> DataRequested{add{requested+=value;}remove{requested-=value;}}
}

public sealed class DataRequestedEventArgs
{
    internal DataRequestedEventArgs(){}
    public DataRequest Request{get;}=new DataRequest();
}

public sealed class DataRequest
{
    internal DataRequest(){}
    public DataPackage Data{get;set;}=new DataPackage();
}

public sealed class DataPackage
{
    public DataPackagePropertySet Properties{get;}=new DataPackagePropertySet();
    internal string Text;
    public void SetText(string value){Text=value;}
}

public sealed class DataPackagePropertySet
{
    internal DataPackagePropertySet(){}
    public string Title{get;set;}
}
}
