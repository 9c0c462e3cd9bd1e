/*
 * Declares the subset of Excel's range object that the add-in calls: cell values and formulas,
 * formatting, column sizing, neighbouring ranges and position on the sheet. Like the font
 * interface it is IDispatch-only, so each member is invoked by its DispId and must match Excel's
 * numbering. Members that return ranges (Columns, get_Offset, get_Resize, get__Default) can be
 * chained, as in range.get_Offset(1, 0).Value2. Each step in such a chain yields a new COM object.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System.Collections;
    using stdole;

    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    [ComImport]
    [Guid("00020846-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [TypeIdentifier()]
    [CompilerGenerated()]
    [SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces", Justification = "Interop type")]
    [SuppressMessage("Microsoft.Design", "CA1018:MarkAttributesWithAttributeUsage", Justification = "Interop type")]
    public interface Range : IEnumerable
    {
        
        /// <summary>
        /// IndexerName gives COM the name Address while C# reads this as an indexer. For cell B2,
        /// both absolutes true yields "$B$2" and both false yields "B2".
        /// </summary>
        [IndexerName("Address")]
        [DispId(236)]
        string this[[In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object RowAbsolute, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object ColumnAbsolute, [In()] [Optional()] [DefaultParameterValue(Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1)] Microsoft.Office.Interop.Excel.XlReferenceStyle ReferenceStyle, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object External, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object RelativeTo] { 
            [return: MarshalAs(UnmanagedType.BStr)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(236)]
            [SuppressMessage("Microsoft.Naming", @"CA1716:IdentifiersShouldNotMatchKeywords", MessageId = @"get")]
            get; 
        }
        
        /// <summary>
        /// Typically called on the result of Columns, so that each column's width is fitted to its
        /// contents.
        /// </summary>
        [DispId(237)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        object AutoFit();
        
        /// <summary>
        /// Erases values, formulas and formatting alike, so anything set through Font, Interior or
        /// NumberFormat is lost as well.
        /// </summary>
        [DispId(111)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        object Clear();
        
        /// <summary>
        /// A range over the same cells, organised as whole columns, used for per-column operations
        /// such as AutoFit.
        /// </summary>
        [DispId(241)]
        Range Columns
        {
            [DispId(241)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// DispId 0 is the COM default member. Indices are 1-based from the range's top-left cell,
        /// so on B2:D4 the pair (1, 1) gives B2 and (2, 3) gives D3.
        /// </summary>
        [DispId(0)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [SpecialName()]
        [return: MarshalAs(UnmanagedType.Struct)]
        [SuppressMessage("Microsoft.Naming", @"CA1716:IdentifiersShouldNotMatchKeywords", MessageId=@"get")]
        object get__Default([In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object RowIndex, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object ColumnIndex);
        
        /// <summary>
        /// Setter form of the default member: p2 is the value written into the cell that RowIndex
        /// and ColumnIndex pick.
        /// </summary>
        [DispId(0)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [SpecialName()]
        [SuppressMessage("Microsoft.Naming", @"CA1716:IdentifiersShouldNotMatchKeywords", MessageId=@"set")]
        void set__Default([In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object RowIndex, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object ColumnIndex, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object p2);
        
        /// <summary>
        /// Returns one Font object for the whole range, so a single write through it formats every
        /// cell at once.
        /// </summary>
        [DispId(146)]
        Microsoft.Office.Interop.Excel.Font Font
        {
            [DispId(146)]
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Reads or writes the formula text in A1 style, such as "=SUM(A1:A3)". Assigning a plain
        /// value stores it as a constant.
        /// </summary>
        [DispId(261)]
        [SuppressMessage("Microsoft.Interoperability", "CA1403:AutoLayoutTypesShouldNotBeComVisible", Justification = "Interop type")]
        object Formula
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(261)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(261)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }

        /// <summary>
        /// Exposes the fill settings of the cells, such as the background colour.
        /// </summary>
        [DispId(129)]
        [SuppressMessage("Microsoft.Interoperability", "CA1403:AutoLayoutTypesShouldNotBeComVisible", Justification = "Interop type")]
        Microsoft.Office.Interop.Excel.Interior Interior
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(129)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Distance in points from the left edge of column A to the range's left edge. It is
        /// read-only here; together with Top it anchors anything placed over a cell.
        /// </summary>
        [DispId(127)]
        object Left
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(127)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
        }
        
        /// <summary>
        /// A format code string such as "0.00" that changes how values are displayed without
        /// changing what Value2 returns.
        /// </summary>
        [DispId(193)]
        [SuppressMessage("Microsoft.Globalization", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "NumberFormat", Justification = "Interop type")]
        [SuppressMessage("Microsoft.Interoperability", "CA1403:AutoLayoutTypesShouldNotBeComVisible", Justification = "Interop type")]
        object NumberFormat
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(193)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(193)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
        
        /// <summary>
        /// Shifts by whole rows and columns while keeping the size: from B2, (1, 2) gives D3 and
        /// (-1, 0) gives B1. An offset that would leave the sheet raises an error.
        /// </summary>
        [DispId(254)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [SpecialName()]
        [return: MarshalAs(UnmanagedType.Interface)]
        Microsoft.Office.Interop.Excel.Range get_Offset([In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object RowOffset, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object ColumnOffset);
        
        /// <summary>
        /// Keeps the top-left cell and sets a new size: from B2, (3, 2) gives B2:C4.
        /// </summary>
        [DispId(256)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        [SpecialName()]
        [return: MarshalAs(UnmanagedType.Interface)]
        Microsoft.Office.Interop.Excel.Range get_Resize([In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object RowSize, [In()] [Optional()] [MarshalAs(UnmanagedType.Struct)] object ColumnSize);
        
        /// <summary>
        /// Moves the user's selection in the Excel window, which can itself raise the sheet
        /// selection-change event.
        /// </summary>
        [DispId(235)]
        [return: MarshalAs(UnmanagedType.Struct)]
        [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        object Select();
        
        /// <summary>
        /// Distance in points from the top of row 1 to the range's top edge; read-only.
        /// </summary>
        [DispId(126)]
        object Top
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(126)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
        }
        
        /// <summary>
        /// Raw cell values without Value's Currency and Date conversions, so dates arrive as
        /// doubles. A multi-cell range gives and takes a 2-D object array with 1-based bounds.
        /// </summary>
        [DispId(1388)]
        object Value2
        {
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(1388)]
            [return: MarshalAs(UnmanagedType.Struct)]
            get;
            [MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
            [DispId(1388)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.Struct)]
            set;
        }
    }
}
