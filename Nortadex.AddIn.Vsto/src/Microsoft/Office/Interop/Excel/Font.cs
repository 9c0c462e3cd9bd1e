/*
 * Declares the late-bound Excel font object that a range returns, with bold, colour, italic and
 * underline as read/write properties. The interface is IDispatch-only, so each get or set becomes
 * an IDispatch call keyed by the DispId on that property. Those numbers must match Excel's: a
 * wrong one reaches a different member or fails at run time. Every value crosses as a VARIANT and
 * surfaces as object, so callers box values on write and must test or convert them on read.
 */
namespace Microsoft.Office.Interop.Excel
{
    using stdole;

    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    [ComImport]
    [Guid("0002084D-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier()]
    [CompilerGenerated()]
    [SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces", Justification = "Interop type")]
    [SuppressMessage("Microsoft.Design", "CA1018:MarkAttributesWithAttributeUsage", Justification = "Interop type")]
    public interface Font
    {
        
        /// <summary>
        /// Usually holds a bool, but it arrives as object and may not be a bool when the cells in
        /// the range disagree, so cast it with care.
        /// </summary>
        [DispId(96)]
        [SuppressMessage("Microsoft.Globalization", "CA1706:ShortAcronymsShouldBeUppercase", MessageId = "Bold", Justification = "Interop type")]
        [SuppressMessage("Microsoft.Interoperability", "CA1403:AutoLayoutTypesShouldNotBeComVisible", Justification = "Interop type")]
        object Bold
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(96)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(96)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
        
        /// <summary>
        /// An integer in Excel's RGB encoding, red + green*256 + blue*65536. For example, pure red
        /// (255, 0, 0) is 255 and pure blue (0, 0, 255) is 16711680.
        /// </summary>
        [DispId(99)]
        [SuppressMessage("Microsoft.Globalization", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "Color", Justification = "Interop type")]
        [SuppressMessage("Microsoft.Interoperability", "CA1403:AutoLayoutTypesShouldNotBeComVisible", Justification = "Interop type")]
        object Color
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(99)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(99)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
        
        /// <summary>
        /// Handled like Bold: a flag wrapped in object and sent as a VARIANT under its own DispId.
        /// </summary>
        [DispId(101)]
        [SuppressMessage("Microsoft.Interoperability", "CA1403:AutoLayoutTypesShouldNotBeComVisible", Justification = "Interop type")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Interop type")]
        object Italic
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(101)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(101)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
        
        /// <summary>
        /// Kept as object like the others, so any numeric or boolean value assigned is sent to
        /// Excel unconverted, and Excel decides whether it accepts it.
        /// </summary>
        [DispId(106)]
        [SuppressMessage("Microsoft.Interoperability", "CA1403:AutoLayoutTypesShouldNotBeComVisible", Justification = "Interop type")]
        object Underline
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(106)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
            [DispId(106)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
    }
}
