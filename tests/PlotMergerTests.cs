/*
 * Runs each Plot_Merger build end to end in a private temporary folder and checks the PDF it
 * leaves behind. Two helpers seed the inputs: for 001, sheet PDFs plus empty marker files whose
 * names carry the count and titles; for 002, a settings file listing sources and titles. Run then
 * starts the program and, where a message box is expected, finds it with xdotool and presses
 * Return. Assertions open the result with PdfSharp and compare page count, page widths, bookmark
 * titles and targets.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

// Each test starts a built Plot_Merger.exe under mono as the CAD host does, with a temporary folder as
// HOME (the Personal folder) and APPDATA, and reads what it leaves there.
public class PlotMergerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("plotmerger").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Pages are blank; only their point sizes differ, so a test can tell which source page was
    /// copied by its width.
    /// </summary>
    static void MakePdf(string path, params (int Width, int Height)[] pages)
    {
        using var doc = new PdfDocument();
        foreach (var (width, height) in pages)
        {
            var page = doc.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(width);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(height);
        }
        doc.Save(path);
    }

    // Starts the program; with a caption, waits for its message box and presses OK. Returns the exit code.
    int Run(string program, string caption = null)
    {
        // With output in bin/Debug/netX/, the parent folder name gives Debug, so the test runs the
        // program built in the same configuration.
        var config = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        // Cuts the path at the last "tests" to get the folder that holds both the tests and the
        // program folders.
        var root = AppContext.BaseDirectory[..AppContext.BaseDirectory.LastIndexOf("tests")];
        var start = new ProcessStartInfo("mono", Path.Combine(root, program, "src", "bin", config, "net48", "Plot_Merger.exe"));
        // Both variables point at the temporary folder, so the program's Personal and
        // ApplicationData folders resolve there.
        start.Environment["HOME"] = start.Environment["APPDATA"] = dir;
        // Lets mono map Windows-style backslashes and letter case onto the Linux file system.
        start.Environment["MONO_IOMAP"] = "all";
        using var process = Process.Start(start);
        if (caption != null)
        {
            string window = "";
            // Polls at most 150 times at 200 ms (about 30 seconds), stopping early once a window
            // is found or the program exits.
            for (int i = 0; i < 150 && window == "" && !process.HasExited; i++, Thread.Sleep(200))
                window = Xdotool("search --name " + caption).Split('\n')[0];
            Assert.True(window != "", "no message box " + caption);
            // Focuses the box first so that the Return key presses its default OK button.
            Xdotool($"windowfocus --sync {window} key --window {window} Return");
        }
        Assert.True(process.WaitForExit(60000));
        return process.ExitCode;
    }

    static string Xdotool(string arguments)
    {
        // Standard output is read to the end before waiting, so a full pipe cannot block xdotool.
        using var process = Process.Start(new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true });
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// CreateDirectory does nothing if the folder exists, so every access returns the same path.
    /// </summary>
    string Sheets => Directory.CreateDirectory(Path.Combine(dir, "MSteel_Temp")).FullName;

    void Markers(params string[] names)
    {
        // Markers are empty files in a second folder below MSteel; only their names are read.
        var markers = Directory.CreateDirectory(Path.Combine(dir, "MSteel", "MSteel_Temp")).FullName;
        foreach (var name in names) File.WriteAllText(Path.Combine(markers, name), "");
    }

    [Fact]
    public void Merger001_MergesSheetsWithABookmarkPerPage()
    {
        MakePdf(Path.Combine(Sheets, "1.pdf"), (842, 595), (842, 595), (842, 595));
        MakePdf(Path.Combine(Sheets, "2.pdf"), (595, 842), (595, 842));
        Markers("2.tmpnum", "Site Plan.tmp1", "Elevations.tmp2");

        Assert.Equal(0, Run("001_PlotMerger"));

        using var merged = PdfReader.Open(Path.Combine(Sheets, "0.pdf"), PdfDocumentOpenMode.Import);
        Assert.Equal(5, merged.PageCount);
        // Bookmarks are per page and lower-cased: three pages of sheet 1, then two of sheet 2.
        Assert.Equal(new[] { "site plan", "site plan", "site plan", "elevations", "elevations" },
            merged.Outlines.Select(o => o.Title));
        // The fourth bookmark must point at page 4, the first page of the second sheet.
        Assert.Equal(merged.Pages[3].Reference, merged.Outlines[3].DestinationPage.Reference);
        Assert.Equal(PdfPageMode.UseOutlines, merged.PageMode);
    }

    [Fact]
    public void Merger001_SheetWithoutTitleMarker_WritesNothing()
    {
        MakePdf(Path.Combine(Sheets, "1.pdf"), (842, 595));
        MakePdf(Path.Combine(Sheets, "2.pdf"), (842, 595));
        Markers("2.tmpnum", "Site Plan.tmp1");

        Assert.Equal(0, Run("001_PlotMerger"));
        Assert.False(File.Exists(Path.Combine(Sheets, "0.pdf")));
    }

    [Fact]
    public void Merger001_UnreadableSheet_ShowsMessageAndRemovesOutput()
    {
        MakePdf(Path.Combine(Sheets, "1.pdf"), (842, 595));
        File.WriteAllText(Path.Combine(Sheets, "2.pdf"), "not a pdf");
        // A stale output from an earlier run must also be deleted when merging fails.
        File.WriteAllText(Path.Combine(Sheets, "0.pdf"), "earlier run");
        Markers("2.tmpnum", "Site Plan.tmp1", "Elevations.tmp2");

        Assert.Equal(0, Run("001_PlotMerger", "MPR4"));
        Assert.False(File.Exists(Path.Combine(Sheets, "0.pdf")));
    }

    void Settings002(params string[] sources)
    {
        // .NET Core only has the GB2312 code page after this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Lines are output path, pair count, then path and title pairs; two sources give the count
        // 2.
        var lines = new[] { Path.Combine(dir, "out.pdf"), (sources.Length / 2).ToString() }.Concat(sources);
        Directory.CreateDirectory(Path.Combine(dir, "MSteel"));
        File.WriteAllLines(Path.Combine(dir, "MSteel", "plot3.tm"), lines, Encoding.GetEncoding("gb2312"));
    }

    [Fact]
    public void Merger002_MergesFirstPageOfEachSource()
    {
        MakePdf(Path.Combine(dir, "a.pdf"), (300, 400), (310, 400));
        MakePdf(Path.Combine(dir, "b.pdf"), (320, 400));
        Settings002(Path.Combine(dir, "a.pdf"), "总平面图", Path.Combine(dir, "b.pdf"), "Section B");

        Assert.Equal(0, Run("002_PlotMerger"));

        using var merged = PdfReader.Open(Path.Combine(dir, "out.pdf"), PdfDocumentOpenMode.Import);
        // a.pdf has a 310-point second page, so the widths 300 and 320 show only first pages are
        // merged.
        Assert.Equal(new[] { 300.0, 320.0 }, merged.Pages.Cast<PdfPage>().Select(p => p.Width.Point));
        Assert.Equal(new[] { "总平面图", "Section B" }, merged.Outlines.Select(o => o.Title));
    }

    [Fact]
    public void Merger002_ZeroCount_ExitsWithoutOutput()
    {
        Settings002();

        Assert.Equal(0, Run("002_PlotMerger"));
        Assert.False(File.Exists(Path.Combine(dir, "out.pdf")));
    }

    [Fact]
    public void Merger002_UnreadableSource_ShowsMessageAndWritesNothing()
    {
        MakePdf(Path.Combine(dir, "a.pdf"), (300, 400));
        File.WriteAllText(Path.Combine(dir, "b.pdf"), "not a pdf");
        Settings002(Path.Combine(dir, "a.pdf"), "Plan", Path.Combine(dir, "b.pdf"), "Section");

        Assert.Equal(0, Run("002_PlotMerger", "MPR3"));
        Assert.False(File.Exists(Path.Combine(dir, "out.pdf")));
    }
}
