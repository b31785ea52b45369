/*
 * Keeps where the main window was for the current user: its normal bounds and whether it was
 * maximized, saved on close and read at the next start.
 */
using System.Drawing;
using Microsoft.Win32;

namespace Recadia {
static class Placement
{
    const string Key="Software\\Recadia\\Window";

    //false before the first save
    public static bool Load(out Rectangle bounds,out bool maximized)
    {
        bounds=Rectangle.Empty;
        maximized=false;
        try{
            using(var key=Registry.CurrentUser.OpenSubKey(Key)){
                if(key==null) return false;
                bounds=new Rectangle((int)key.GetValue("Left"),(int)key.GetValue("Top"),(int)key.GetValue("Width"),(int)key.GetValue("Height"));
                maximized=(int)key.GetValue("Maximized")!=0;
                return true;
            }
        }catch{
            return false;
        }
    }

    public static void Save(Rectangle bounds,bool maximized)
    {
        try{
            using(var key=Registry.CurrentUser.CreateSubKey(Key)){
                key.SetValue("Left",bounds.Left);
                key.SetValue("Top",bounds.Top);
                key.SetValue("Width",bounds.Width);
                key.SetValue("Height",bounds.Height);
                key.SetValue("Maximized",maximized?1:0);
            }
        }catch{}
    }
}
}
