/*
 * Declares the shell COM interfaces the jump list code calls. The methods must stay in their
 * declared order, because InterfaceIsIUnknown calls go by slot position, not by name. Methods that
 * are never called still hold their slots.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Recadia {
[ComImport]
[Guid("6332DEBF-87B5-4670-90C0-5E57B408A49E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface ICustomDestinationList
{
    void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string id);
    /// <summary>
    /// riid names the interface wanted for removed, and JumpList passes IObjectArray's Guid.
    /// </summary>
    void BeginList(out uint minSlots,ref Guid riid,[MarshalAs(UnmanagedType.Interface)] out object removed);
    void AppendCategory([MarshalAs(UnmanagedType.LPWStr)] string name,[MarshalAs(UnmanagedType.Interface)] IObjectArray items);
    void AppendKnownCategory(int category);
    void AddUserTasks([MarshalAs(UnmanagedType.Interface)] IObjectArray tasks);
    void CommitList();
    void GetRemovedDestinations(ref Guid riid,[MarshalAs(UnmanagedType.Interface)] out object removed);
    void DeleteList([MarshalAs(UnmanagedType.LPWStr)] string id);
    void AbortList();
}

[ComImport]
[Guid("92CA9DCD-5622-4BBA-A805-5E9F541BD8C9")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IObjectArray
{
    void GetCount(out uint count);
    void GetAt(uint index,ref Guid riid,[MarshalAs(UnmanagedType.Interface)] out object value);
}

[ComImport]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[Guid("5632B1A4-E38A-400A-928A-D4CD63230295")]
interface IObjectCollection
{
    void GetCount(out uint count);
    void GetAt(uint index,ref Guid riid,[MarshalAs(UnmanagedType.Interface)] out object value);
    /// <summary>
    /// Update casts this collection to IObjectArray, and the cast asks the COM object for that
    /// interface.
    /// </summary>
    void AddObject([MarshalAs(UnmanagedType.Interface)] object value);
    void AddFromArray([MarshalAs(UnmanagedType.Interface)] IObjectArray source);
    void RemoveObjectAt(uint index);
    void Clear();
}

/// <summary>
/// Sequential layout with Pack 4 gives a 16-byte Guid followed by a 4-byte id, the layout the
/// property store reads.
/// </summary>
[StructLayout(LayoutKind.Sequential,Pack=4)]
struct PropertyKey
{
    public Guid Format;
    public uint Id;
}

[ComImport]
[Guid("000214F9-0000-0000-C000-000000000046")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IShellLinkW
{
    void GetPath([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder file,int size,IntPtr data,uint flags);
    void GetIDList(out IntPtr list);
    void SetIDList(IntPtr list);
    void GetDescription([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder name,int size);
    void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
    void GetWorkingDirectory([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir,int size);
    void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
    void GetArguments([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder args,int size);
    void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
    void GetHotkey(out short hotkey);
    void SetHotkey(short hotkey);
    void GetShowCmd(out int command);
    void SetShowCmd(int command);
    void GetIconLocation([Out,MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,int size,out int index);
    void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path,int index);
    void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path,uint reserved);
    void Resolve(IntPtr window,uint flags);
    void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
}

[ComImport]
[Guid("886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IPropertyStore
{
    void GetCount(out uint count);
    void GetAt(uint index,out PropertyKey key);
    void GetValue(ref PropertyKey key,out PropVariant value);
    void SetValue(ref PropertyKey key,ref PropVariant value);
    void Commit();
}

/// <summary>
/// The PROPVARIANT layout: the type, three reserved words, then a union of two pointer-sized
/// words, of which a string value uses the first.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct PropVariant
{
    public ushort Type;
    ushort reserved1,reserved2,reserved3;
    public IntPtr Pointer;
    IntPtr second;
}

/// <summary>
/// The interop factory of DataTransferManager, which gives the share sheet of a desktop window.
/// </summary>
[ComImport]
[Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IDataTransferManagerInterop
{
    IntPtr GetForWindow(IntPtr window,ref Guid riid);
    void ShowShareUIForWindow(IntPtr window);
}
}
