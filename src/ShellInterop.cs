/*
 * Declares the shell COM interfaces the jump list code calls. The methods must stay in their
 * declared order, because InterfaceIsIUnknown calls go by slot position, not by name. Methods that
 * are never called still hold their slots.
 */
using System;
using System.Runtime.InteropServices;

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
}
