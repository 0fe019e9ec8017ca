/*
 * COM interface of a Windows Script Host shortcut object, declared as an embedded interop type. It
 * gives access to a shortcut's full name, description, icon location and target path, and to
 * saving it.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// The Guid together with TypeIdentifier lets the runtime treat this as the same type as any
    /// other declaration carrying that Guid.
    /// </summary>
    [ComImport]
    [System.Reflection.DefaultMember("FullName")]
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [TypeIdentifier]
    public interface IWshShortcut
    {
        [DispId(0)]
        string FullName
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Stands in for two vtable slots not declared here, so the members below keep their COM
        /// positions; removing or reordering a gap would send later calls to the wrong methods.
        /// </summary>
        void _VtblGap1_2();

        [DispId(1001)]
        string Description
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1001)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1001)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        void _VtblGap2_2();

        [DispId(1003)]
        string IconLocation
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1003)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1003)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Skips one slot between IconLocation and TargetPath.
        /// </summary>
        void _VtblGap3_1();

        [DispId(1005)]
        string TargetPath
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1005)]
            [param: In]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        /// <summary>
        /// Skips five slots, so Save lands in its own slot.
        /// </summary>
        void _VtblGap4_5();

        /// <summary>
        /// Writes the shortcut's current property values to its file.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2001)]
        void Save();
    }
}
