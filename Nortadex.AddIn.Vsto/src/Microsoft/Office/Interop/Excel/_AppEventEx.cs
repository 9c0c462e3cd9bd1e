/*
 * Declares the Excel application-event delegates the add-in can attach to: selection changes on
 * any sheet, window activation, workbook open and workbook before-close. Each TypeIdentifier pairs
 * a delegate with the same-named one in Excel's type library, so handlers built on these types fit
 * the events of Excel's application object.
 */
namespace Microsoft.Office.Interop.Excel
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// Sh arrives as a bare IDispatch object because the sheet may be a worksheet or a chart sheet;
    /// Target is the newly selected range.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_SheetSelec" +
        "tionChangeEventHandler")]
    [CompilerGenerated()]
    [SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces", Justification = "Interop type")]
    [SuppressMessage("Microsoft.Design", "CA1018:MarkAttributesWithAttributeUsage", Justification = "Interop type")]
    public delegate void AppEvents_SheetSelectionChangeEventHandler([In()] [MarshalAs(UnmanagedType.IDispatch)] object Sh, [In()] [MarshalAs(UnmanagedType.Interface)] Microsoft.Office.Interop.Excel.Range Target);
    
    /// <summary>
    /// Fires with the workbook and the window that became active.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WindowActiv" +
        "ateEventHandler")]
    [CompilerGenerated()]
    [SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces", Justification = "Interop type")]
    [SuppressMessage("Microsoft.Design", "CA1018:MarkAttributesWithAttributeUsage", Justification = "Interop type")]
    public delegate void AppEvents_WindowActivateEventHandler([In()] [MarshalAs(UnmanagedType.Interface)] Microsoft.Office.Interop.Excel.Workbook Wb, [In()] [MarshalAs(UnmanagedType.Interface)] Microsoft.Office.Interop.Excel.Window Wn);
    
    /// <summary>
    /// Cancel is passed by reference, and a handler that sets it to true stops the workbook from
    /// closing.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookBef" +
        "oreCloseEventHandler")]
    [CompilerGenerated()]
    [SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces", Justification = "Interop type")]
    [SuppressMessage("Microsoft.Design", "CA1018:MarkAttributesWithAttributeUsage", Justification = "Interop type")]
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler([In()] [MarshalAs(UnmanagedType.Interface)] Microsoft.Office.Interop.Excel.Workbook Wb, [In()] [Out()] ref bool Cancel);

    /// <summary>
    /// Raised with the workbook that was just opened.
    /// </summary>
    [TypeIdentifier("00020813-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Excel.AppEvents_WorkbookOpe" +
        "nEventHandler")]
    [CompilerGenerated()]
    [SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces", Justification = "Interop type")]
    [SuppressMessage("Microsoft.Design", "CA1018:MarkAttributesWithAttributeUsage", Justification = "Interop type")]
    public delegate void AppEvents_WorkbookOpenEventHandler([In()] [MarshalAs(UnmanagedType.Interface)] Microsoft.Office.Interop.Excel.Workbook Wb);
}
