/*
 * Reads the current user's Windows look from the registry: light or dark apps, the Windows build,
 * the text size and the accent colour. Each answers a plain default when the value is missing.
 */
using System;
using Microsoft.Win32;

namespace Recadia {
static class SystemLook
{
    static object Value(RegistryKey root,string path,string name)
    {
        try{
            using(var key=root.OpenSubKey(path)) return key?.GetValue(name);
        }catch{
            return null;
        }
    }

    //light when unset
    public static bool Light()
    {
        object value=Value(Registry.CurrentUser,"Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize","AppsUseLightTheme");
        return !(value is int)||(int)value!=0;
    }

    //0 when unknown
    public static int Build()
    {
        int build;
        return int.TryParse(Value(Registry.LocalMachine,"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion","CurrentBuildNumber") as string,out build)?build:0;
    }

    //the Windows text size, 1 when unset
    public static double TextScale()
    {
        object value=Value(Registry.CurrentUser,"Software\\Microsoft\\Accessibility","TextScaleFactor");
        return value is int?(int)value/100.0:1;
    }

    //the accent colour as entries of a JS object literal of CSS variables, "" when Windows has none
    public static string AccentVars()
    {
        object value=Value(Registry.CurrentUser,"Software\\Microsoft\\Windows\\DWM","AccentColor");
        if(!(value is int)) return "";
        int abgr=(int)value; //0xAABBGGRR
        return "'--accent':'#"+(abgr&0xFF).ToString("x2")+(abgr>>8&0xFF).ToString("x2")+(abgr>>16&0xFF).ToString("x2")+"'";
    }
}
}
