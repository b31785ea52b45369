using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Recadia {
//the tasks shown when the taskbar button is right-clicked
static class JumpList
{
    static readonly Guid DestinationList=new Guid("77f10cf0-3db5-4966-b520-b7c54fd35ed6");
    static readonly Guid ObjectCollection=new Guid("2d3468c1-36a7-43b6-ac24-d3f02fd9607a");
    static readonly Guid ShellLink=new Guid("00021401-0000-0000-C000-000000000046");

    public static bool Update(bool ru)
    {
        try{
            string exe=Application.ExecutablePath;
            var list=(ICustomDestinationList)Activator.CreateInstance(Type.GetTypeFromCLSID(DestinationList));
            uint minSlots;
            object removed;
            Guid arrayId=typeof(IObjectArray).GUID;
            // BeginList must come before AddUserTasks and CommitList. The removed items it reports
            // are not used.
            list.BeginList(out minSlots,ref arrayId,out removed);
            var tasks=(IObjectCollection)Activator.CreateInstance(Type.GetTypeFromCLSID(ObjectCollection));
            // ru only picks Russian or English titles, and the links are the same either way.
            tasks.AddObject(Link(exe,"new-task",ru?"Новая задача":"New task"));
            tasks.AddObject(Link(exe,"inbox",ru?"Входящие":"Inbox"));
            list.AddUserTasks((IObjectArray)tasks);
            list.CommitList();
            return true;
        }catch{
            return false;
        }
    }

    //a shortcut that starts this program with a recadia://go link
    static IShellLinkW Link(string exe,string to,string title)
    {
        var link=(IShellLinkW)Activator.CreateInstance(Type.GetTypeFromCLSID(ShellLink));
        link.SetPath(exe);
        link.SetArguments("recadia://go?to="+to);
        link.SetIconLocation(exe,0);
        link.SetDescription(title);

        //the jump list shows the title property, not the description
        var store=(IPropertyStore)link;
        var key=default(PropertyKey);
        key.Format=new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9");
        key.Id=2u;
        var value=default(PropVariant);
        value.Type=31; //VT_LPWSTR
        // The title is copied into COM memory for the store to read, and the finally frees it
        // whether SetValue or Commit throws.
        value.Pointer=Marshal.StringToCoTaskMemUni(title);
        try{
            store.SetValue(ref key,ref value);
            store.Commit();
        }finally{
            Marshal.FreeCoTaskMem(value.Pointer);
        }
        // A throw anywhere in here reaches Update's catch before CommitList, so the list is left
        // uncommitted and Update returns false.
        return link;
    }
}
}
