/*
 * Opens the Windows share sheet for a desktop window through the interop activation factory. The
 * first call gets the window's DataTransferManager and subscribes OnRequested. Each call stores
 * its title and text in static fields, and OnRequested copies them into the request when Windows
 * asks for data.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.DataTransfer;

namespace Recadia {
//the Windows share sheet for a desktop window
static class Sharing
{
    static DataTransferManager manager;
    static readonly Guid ManagerId=new Guid("a5caee9b-8708-49d1-8d36-67d25a8da00c");
    static string title="";
    static string text="";

    public static bool Show(IntPtr window,string shareTitle,string shareText)
    {
        if(shareText.Length==0) return false;
        try{
            var interop=(IDataTransferManagerInterop)WindowsRuntimeMarshal.GetActivationFactory(typeof(DataTransferManager));
            // Only the first call creates the manager and adds the handler, so OnRequested is
            // never subscribed twice.
            if(manager==null){
                Guid id=ManagerId;
                IntPtr pointer=interop.GetForWindow(window,ref id);
                manager=(DataTransferManager)Marshal.GetObjectForIUnknown(pointer);
                // The managed wrapper holds its own reference, so the raw pointer's reference is
                // released here.
                Marshal.Release(pointer);
                manager.DataRequested+=OnRequested;
            }
            // An empty title falls back to Recadia. The fields are set before the sheet opens, so
            // the handler reads this call's values.
            title=shareTitle.Length>0?shareTitle:"Recadia";
            text=shareText;
            interop.ShowShareUIForWindow(window);
            return true;
        }catch{
            return false;
        }
    }

    static void OnRequested(DataTransferManager sender,DataRequestedEventArgs e)
    {
        e.Request.Data.Properties.Title=title;
        e.Request.Data.SetText(text);
    }
}
}
