using System;
using System.IO;
using System.Security;
using Microsoft.Win32;
using Windows.UI.Notifications;

namespace Recadia {
//desktop notifications, clicking one opens its page through recadia://go
static class Toasts
{
    public const string AppId="SolnoTor.Recadia";
    static ToastNotifier notifier;

    //the name and icon Windows shows for AppId
    public static void Register()
    {
        // A failed registration is ignored, and Show still tries to create the notifier.
        try{
            using(var key=Registry.CurrentUser.CreateSubKey("Software\\Classes\\AppUserModelId\\"+AppId)){
                key.SetValue("DisplayName","Recadia");
                string icon=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"recadia.png");
                if(File.Exists(icon)) key.SetValue("IconUri",icon);
            }
        }catch{}
    }

    public static bool Show(string title,string body,string to)
    {
        if(!Routes.Known(to)||title.Length==0) return false;
        try{
            if(notifier==null){
                Register();
                notifier=ToastNotificationManager.CreateToastNotifier(AppId);
            }
            // Only title and body are escaped, because the Known check above limits the page to
            // three plain names.
            string xml="<toast activationType=\"protocol\" launch=\"recadia://go?to="+to+"\"><visual><binding template=\"ToastGeneric\"><text>"+SecurityElement.Escape(title)+"</text>"
                +(body.Length>0?"<text>"+SecurityElement.Escape(body)+"</text>":"")
                +"</binding></visual></toast>";
            var document=new Windows.Data.Xml.Dom.XmlDocument();
            document.LoadXml(xml);
            var toast=new ToastNotification(document);
            // Tag and Group identify the toast by page, so a new toast for the same page replaces
            // the earlier one.
            toast.Tag=to;
            toast.Group="recadia";
            notifier.Show(toast);
            return true;
        }catch{
            return false;
        }
    }
}
}
