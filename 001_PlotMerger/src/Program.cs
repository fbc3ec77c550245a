/*
 * Merges numbered PDF sheets from a temp folder under the user's Documents folder into one file,
 * 0.pdf, with a bookmark for every page. Main reads the sheet count and one title per sheet from
 * the names of marker files in an AppData folder. It passes parallel arrays of paths and titles to
 * MergePdfFiles, which copies the pages in order with PdfCopy and attaches the bookmarks once all
 * sheets are copied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.util;

using iTextSharp.text;
using iTextSharp.text.pdf;

using System.Windows.Forms;

namespace Plot_Merger
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            string sheetFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            sheetFolder += @"\MSteel_Temp";
            string markerFolder = Environment.GetEnvironmentVariable("APPDATA");
            markerFolder += @"\MSteel\MSteel_Temp";
            string output = sheetFolder + @"\0.pdf";
            string marker = GetMarkerName(markerFolder, ".tmpnum");
            // The sheet count is the name of the ".tmpnum" marker file, so a missing marker gives
            // an empty string and Parse throws.
            int n = int.Parse(marker);
            // A count of zero or less exits without creating any output.
            if (n <= 0) return;
            string[] sources = new string[n];
            string[] names = new string[n];
            for (int i = 0; i < n; i++)
            {
                // Sheets are numbered from 1, so index 0 maps to 1.pdf and the marker ".tmp1".
                int j = i + 1;
                sources[i] = sheetFolder + @"\" + j.ToString() + ".pdf";
                marker = GetMarkerName(markerFolder,".tmp" + j.ToString());
                // If any sheet lacks a title marker, the whole merge is abandoned before output is
                // created.
                if (marker.Length <= 0) return;
                names[i] = marker;
            }
            MergePdfFiles(sources, names, output);
        }
        /// <summary>
        /// Returns the name of the first file GetFiles lists for "*"+suffix, lowercased and with
        /// the suffix removed, or an empty string if none matches. For example, "12.TMPNUM" becomes
        /// "12".
        /// </summary>
        static string GetMarkerName(string path, string suffix)
        {
            string name = "";
            DirectoryInfo directoryInfo = new DirectoryInfo(path);

            FileInfo[] files = directoryInfo.GetFiles("*" + suffix);
            for (int i = 0; i < files.Length; i++)
            {
                name = files[i].Name.ToLower().Replace(suffix, String.Empty);
                break;
            }
            return name;
        }
        static void MergePdfFiles(string[] sourcePdfs, string[] names, string outputPdf)
        {
            PdfReader reader = null;
            // This placeholder lets the catch block call Close even when the first file fails to
            // open.
            Document doc = new Document();
            PdfImportedPage page = null;
            PdfCopy pdfCpy = null;
            int pageCount = 0;
            List<INullValueDictionary<string, object>> bookmark = new List<INullValueDictionary<string, object>>();
            for (int fileCounter = 0; fileCounter <= sourcePdfs.GetUpperBound(0); fileCounter++)
            {
                try
                {
                    reader = new PdfReader(sourcePdfs[fileCounter]);
                }
                catch
                {
                    doc.Close();
                    // Removes any partly written merge so a failed run leaves no 0.pdf.
                    File.Delete(outputPdf);
                    MessageBox.Show("文件< " + sourcePdfs[fileCounter] + " >出错，无法合并!\n\n可能原因：\n\n      1、该文件生成出错\n\n      2、电脑上装有加密软件，导致该文件被加密", "MPR4提示");
                    return;
                }
                reader.ConsolidateNamedDestinations();
                int numberOfPages = reader.NumberOfPages;
                if (fileCounter == 0)
                {
                    // The output's page size and rotation come from page 1 of the first sheet, and
                    // the output stream is opened only once.
                    doc = new Document(reader.GetPageSizeWithRotation(1));
                    pdfCpy = new PdfCopy(
                        doc,
                        new FileStream(outputPdf, FileMode.Create)
                        );
                    doc.Open();
                }
                for (int pageCounter = 1; pageCounter <= numberOfPages; pageCounter++)
                {
                    page = pdfCpy.GetImportedPage(reader, pageCounter);
                    pdfCpy.AddPage(page);

                    // pageCount is a 1-based total across all files. The third page overall gets
                    // "3 Fit", and a two-page sheet gets two bookmarks with the same title.
                    pageCount++;
                    NullValueDictionary<string, object> level = new NullValueDictionary<string, object>();
                    level.Add("Action", "GoTo");
                    level.Add("Title", names[fileCounter]);
                    level.Add("Page", pageCount + " Fit");
                    bookmark.Add(level);
                }
                reader.Close();
            }
            // Bookmarks are attached after every page is copied, before Close writes the document.
            pdfCpy.Outlines = bookmark;
            // Makes viewers open with the bookmark panel showing.
            pdfCpy.ViewerPreferences = PdfWriter.PageModeUseOutlines;
            doc.Close();
        }
    }
}
