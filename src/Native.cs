/*
 * The Win32 calls the main window makes: monitor scale, DWM attributes, window position, state and
 * messages. Structs keep the Windows layouts, since the calls and WM_NCCALCSIZE read them in place.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace Recadia {
//user32, dwmapi and shcore, as the window calls them
static class Native
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    //WINDOWPLACEMENT
    [StructLayout(LayoutKind.Sequential)]
    public struct Placement
    {
        public int Length;
        public int Flags;
        public int ShowCmd;
        public Point MinPosition;
        public Point MaxPosition;
        public Rect Normal;
    }

    //NCCALCSIZE_PARAMS: the proposed rectangle first, then the old ones and the WINDOWPOS
    [StructLayout(LayoutKind.Sequential)]
    public struct NcCalcSizeParams
    {
        public Rect R0;
        public Rect R1;
        public Rect R2;
        public IntPtr Position;
    }

    [DllImport("user32.dll")]
    static extern IntPtr MonitorFromPoint(Point point,uint flags);
    [DllImport("shcore.dll")]
    static extern int GetDpiForMonitor(IntPtr monitor,int type,out uint x,out uint y);
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(IntPtr window,IntPtr after,int x,int y,int width,int height,uint flags);
    [DllImport("user32.dll",EntryPoint="SendMessageW")]
    public static extern IntPtr SendMessage(IntPtr window,int message,IntPtr wParam,IntPtr lParam);
    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr window,int command);
    [DllImport("user32.dll")]
    public static extern bool IsZoomed(IntPtr window);
    [DllImport("user32.dll")]
    public static extern bool GetWindowPlacement(IntPtr window,ref Placement placement);

    //1 at 96 dpi, for the monitor nearest the point
    public static float ScaleAt(Point point)
    {
        uint x,y;
        try{
            IntPtr monitor=MonitorFromPoint(point,2); //MONITOR_DEFAULTTONEAREST
            if(GetDpiForMonitor(monitor,0,out x,out y)!=0) return 1f; //MDT_EFFECTIVE_DPI
        }catch(EntryPointNotFoundException){
            return 1f; //before Windows 8.1
        }
        return x/96f;
    }

    //a DWM attribute given as an int, true on success
    public static bool SetInt(IntPtr window,int attribute,int value)
    {
        return DwmSetWindowAttribute(window,attribute,ref value,sizeof(int))==0;
    }
}
}
