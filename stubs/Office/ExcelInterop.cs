// Stand-in for the Excel object model (Microsoft.Office.Interop.Excel): Excel is a host program
// these machines lack. Only the members the add-in calls are declared; Excel itself, or a test's
// own objects, implement them. It is compiled into the add-in project, beside the first commit's
// [TypeIdentifier] interop types (Range, Font, Interior) that these interfaces take and return.
using System.Collections;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        string Version { get; }
        Window ActiveWindow { get; }
        Range ActiveCell { get; }
        Workbook ActiveWorkbook { get; }
        object ActiveSheet { get; }
        bool ScreenUpdating { get; set; }
        bool EnableEvents { get; set; }
        bool DisplayAlerts { get; set; }
        XlCalculation Calculation { get; set; }

        event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        event AppEvents_WindowActivateEventHandler WindowActivate;
        event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
    }

    public interface Workbook
    {
        string Name { get; }
        string FullName { get; }
        Sheets Sheets { get; }
        CustomXMLParts CustomXMLParts { get; }
        Windows Windows { get; }
    }

    public interface Windows : IEnumerable
    {
    }

    public interface Sheets : IEnumerable
    {
        int Count { get; }
        object this[object Index] { get; }
        object Add(object Before = null, object After = null, object Count = null, object Type = null);
    }

    public interface Worksheet
    {
        string Name { get; set; }
        WorksheetRanges Range { get; }
        WorksheetCells Cells { get; }
        Range UsedRange { get; }
        Shapes Shapes { get; }
        void Delete();
        void Activate();
    }

    /// <summary>Worksheet.Range[Cell1, Cell2]: an address, or the corners given as cells.</summary>
    public interface WorksheetRanges
    {
        Range this[object Cell1, object Cell2 = null] { get; }
    }

    /// <summary>Worksheet.Cells[row, column], 1-based; late-bound like the interop's default member.</summary>
    public interface WorksheetCells
    {
        dynamic this[object RowIndex, object ColumnIndex] { get; }
    }

    public interface Window
    {
        int Hwnd { get; }
        bool FreezePanes { get; set; }
    }

    public interface Shapes
    {
        object AddPicture(string Filename, MsoTriState LinkToFile, MsoTriState SaveWithDocument,
            float Left, float Top, float Width, float Height);
    }

    public enum XlReferenceStyle
    {
        xlA1 = 1,
        xlR1C1 = -4150,
    }

    public enum XlUnderlineStyle
    {
        xlUnderlineStyleNone = -4142,
        xlUnderlineStyleSingle = 2,
    }

    public enum XlCalculation
    {
        xlCalculationAutomatic = -4105,
        xlCalculationManual = -4135,
        xlCalculationSemiautomatic = 2,
    }
}
