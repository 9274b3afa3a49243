/*
 * Reads a legacy spreadsheet through Excel COM automation and returns its worksheets as lists of
 * non-empty rows inside an ExcelReadResult. ReadAsync runs ReadWorkbook on a dedicated thread and
 * completes its task with the result, converting any thrown exception into a READ_FAILED result so
 * the task never faults. ReadWorkbook starts a hidden Excel instance, opens the file read-only,
 * walks the worksheets in order, and in every case closes the workbook, quits Excel and releases
 * each COM object it acquired.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace ACALightweightHost;

public static class XlsViaExcel
{
    public static bool ExcelAvailable()
        => OperatingSystem.IsWindows() && Type.GetTypeFromProgID("Excel.Application") is not null;

    public static Task<ExcelReadResult> ReadAsync(string filename, string? password)
    {
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline on
        // the STA reader thread when the result is set.
        var tcs = new TaskCompletionSource<ExcelReadResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try { tcs.TrySetResult(ReadWorkbook(filename, password)); }
            catch (Exception ex) { tcs.TrySetResult(new ExcelReadResult(false, null, "READ_FAILED", ex.Message)); }
        })
        { IsBackground = true, Name = "ACA XLS read-only Excel STA" };
        // Excel automation needs a single-threaded apartment, and the apartment state must be set
        // before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return tcs.Task;
    }

    private static ExcelReadResult ReadWorkbook(string filename, string? password)
    {
        object? app = null;
        object? workbooks = null;
        object? workbook = null;
        object? worksheets = null;
        try
        {
            var progId = Type.GetTypeFromProgID("Excel.Application");
            if (progId is null) return new(false, null, "EXCEL_UNAVAILABLE", "Excel application not installed.");
            app = Activator.CreateInstance(progId);
            if (app is null) return new(false, null, "EXCEL_UNAVAILABLE", "Excel could not start.");
            dynamic excel = app;
            // These settings are applied before opening so that no dialog, event macro or
            // link-update prompt can block the invisible instance.
            excel.Visible = false;
            excel.DisplayAlerts = false;
            excel.EnableEvents = false;
            excel.AskToUpdateLinks = false;
            excel.AutomationSecurity = 3; // msoAutomationSecurityForceDisable
            workbooks = excel.Workbooks;
            dynamic wbs = workbooks;
            try
            {
                // The positional arguments are FileName, UpdateLinks (0), ReadOnly (true), Format,
                // Password, WriteResPassword, IgnoreReadOnlyRecommended (true), Origin, Delimiter,
                // Editable (false), Notify (false), Converter, AddToMru (false), Local (true) and
                // CorruptLoad.
                workbook = wbs.Open(filename, 0, true, Type.Missing, password, "", true, Type.Missing, Type.Missing, false, false, Type.Missing, false, true, Type.Missing);
            }
            catch (COMException)
            {
                // Every COMException from Open, including a wrong password, maps to this single
                // code.
                return new(false, null, "OPEN_FAILED", "Excel could not open this workbook. Check that its opening password is correct; no workbook changes were made.");
            }
            dynamic wb = workbook;
            worksheets = wb.Worksheets;
            dynamic wss = worksheets;
            var sheets = new List<object?>();
            int count = (int)wss.Count;
            // The sheet count is checked before any sheet is read.
            if (count > 64) return new(false, null, "SIZE_LIMIT", "Too many Excel worksheets.");
            long cellTotal = 0;
            for (int idx = 1; idx <= count; idx++)
            {
                object? sheet = null;
                object? used = null;
                object? usedRows = null;
                object? usedColumns = null;
                try
                {
                    sheet = wss.Item[idx];
                    dynamic ws = sheet;
                    string name = (string)ws.Name;
                    used = ws.UsedRange;
                    dynamic range = used;
                    int row = (int)range.Row;
                    int col = (int)range.Column;
                    usedRows = range.Rows;
                    usedColumns = range.Columns;
                    int rows = (int)((dynamic)usedRows).Count;
                    int cols = (int)((dynamic)usedColumns).Count;
                    // cellTotal accumulates across sheets and is only updated when the row and
                    // column checks pass. For example, two 1000x1000 sheets total 2,000,000, and a
                    // third sheet of 1000x1001 raises the total to 3,001,000, which fails.
                    if (rows > 300000 || cols > 1024 || (cellTotal += (long)rows * cols) > 3000000L)
                        return new(false, null, "SIZE_LIMIT", "Worksheet exceeds supported read-only import limits.");
                    // Value2 is a 2-D array for a multi-cell range and a single value for one
                    // cell. The array's lower bounds are read rather than assumed.
                    object? values = range.Value2;
                    var rowsOut = new List<object?>();
                    if (values is Array arr && arr.Rank == 2)
                    {
                        int lb0 = arr.GetLowerBound(0), lb1 = arr.GetLowerBound(1);
                        for (int rr = 0; rr < rows; rr++)
                        {
                            // Cells are indexed by absolute column minus one, so columns before
                            // the used range stay null. For example, with col = 3 and cols = 2,
                            // the array length is 4 and indices 2 and 3 are filled.
                            var cells = new string[col + cols - 1];
                            bool any = false;
                            for (int cc = 0; cc < cols; cc++)
                            {
                                string? cell = CellString(arr.GetValue(lb0 + rr, lb1 + cc));
                                if (cell is not null) { cells[col + cc - 1] = cell; any = true; }
                            }
                            // Only rows holding at least one non-empty cell are emitted, each with
                            // its absolute row number.
                            if (any) rowsOut.Add(new { row = row + rr, cells });
                        }
                    }
                    else
                    {
                        string? cell = CellString(values);
                        if (cell is not null) { var cells = new string[col]; cells[col - 1] = cell; rowsOut.Add(new { row, cells }); }
                    }
                    sheets.Add(new { name, rows = rowsOut });
                }
                finally
                {
                    // Each sheet's references are released within its own iteration, including on
                    // the SIZE_LIMIT return.
                    Release(usedColumns);
                    Release(usedRows);
                    Release(used);
                    Release(sheet);
                }
            }
            return new(true, new { format = "EXCEL-COM-READONLY", sheets }, null, null);
        }
        catch (Exception ex)
        {
            return new(false, null, "READ_FAILED", "Excel read-only extraction failed: " + ex.Message);
        }
        finally
        {
            // This block runs on every return path, including the early EXCEL_UNAVAILABLE ones,
            // where some objects are still null. The workbook is closed without saving before the
            // references are released and Excel is quit.
            if (workbook is not null)
            {
                try { ((dynamic)workbook).Close(false); } catch { }
            }
            Release(worksheets);
            Release(workbook);
            Release(workbooks);
            if (app is not null)
            {
                try { ((dynamic)app).Quit(); } catch { }
            }
            Release(app);
        }
    }

    /// <summary>
    /// Empty strings count as empty cells. Numbers use the invariant culture, so 1.5 always becomes
    /// "1.5".
    /// </summary>
    private static string? CellString(object? value)
        => value switch
        {
            null => null,
            string s => s.Length == 0 ? null : s,
            bool b => b ? "TRUE" : "FALSE",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

    private static void Release(object? value)
    {
        // Null and non-COM values are ignored, and release errors are swallowed so that the
        // remaining cleanup still runs.
        if (value is not null && Marshal.IsComObject(value))
        {
            try { Marshal.FinalReleaseComObject(value); } catch { }
        }
    }
}

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainWindow());
    }
}
