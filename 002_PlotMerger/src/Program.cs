/*
 * Reads a job description from a GB2312 text file under APPDATA and merges the listed PDFs into
 * one. The file gives the output path, then a count, then a source path and a bookmark title for
 * each entry. Main reads these into two parallel arrays and passes them to MergePdfFiles.
 * MergePdfFiles copies the first page of each source, in order, into a new document, adds one
 * bookmark per page, and saves it.
 */
using System;
using System.IO;
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfSharp.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Plot_Merger
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            //读取临时文件
            FileStream fstmp = new FileStream(Environment.GetEnvironmentVariable("APPDATA") + @"\MSteel\plot3.tm", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The file is decoded as GB2312, so Chinese paths and titles must be written in that
            // encoding.
            StreamReader stmp = new StreamReader(fstmp, Encoding.GetEncoding("gb2312"));
            string outputPdf = stmp.ReadLine();
            // A non-numeric count throws here. A count of zero gives empty arrays, and no output
            // is saved, as a document with no pages can't be.
            int numberOutput = Int32.Parse(stmp.ReadLine());
            string[] filenames = new string[numberOutput];
            string[] outlines = new string[numberOutput];
            // Each entry takes two lines, path then title. If the file ends early, ReadLine
            // returns null for the missing entries.
            for (int i = 0; i < numberOutput; i++)
            {
                filenames[i] = stmp.ReadLine();
                outlines[i] = stmp.ReadLine();
            }
            stmp.Close();
            fstmp.Close();

            //合并多个PDF文件
            MergePdfFiles(filenames, outlines, outputPdf);
        }

        /// <summary>
        /// sourcePdfs and names are parallel: names[i] titles the page taken from sourcePdfs[i].
        /// For example, three sources give a three-page output with three top-level bookmarks in
        /// input order.
        /// </summary>
        static void MergePdfFiles(string[] sourcePdfs, string[] names, string outputPdf)
        {
            PdfDocument outputDocument = new PdfDocument();
            for (int i = 0; i <= sourcePdfs.GetUpperBound(0); i++)
            {
                //读入需要合并的文件
                PdfDocument inputDocument;
                try
                {
                    // Import mode is what lets this file's pages be added to another document.
                    inputDocument = PdfReader.Open(sourcePdfs[i], PdfDocumentOpenMode.Import);
                }
                catch
                {
                    //脚本出问题时可能会导致文件打不开或是装有加密spool，打不开则报错并终止。
                    MessageBox.Show("文件< " + sourcePdfs[i] + " >出错，无法合并!\n\n可能原因：\n\n      1、该文件生成出错\n\n      2、电脑上装有加密软件，导致该文件被加密", "MPR3提示");
                    // Returning here skips the save, so no output is written, even for files
                    // already merged.
                    return;
                }

                //输入新的PDF文件
                PdfPage page = inputDocument.Pages[0];
                // Only the first page of each source is used, and any later pages are dropped. The
                // returned page is the copy owned by outputDocument, which the bookmark must point
                // to.
                PdfPage outputPage = outputDocument.AddPage(page);
                outputDocument.Outlines.Add(names[i], outputPage, true, PdfOutlineStyle.Regular, XColors.Black);

                //关闭文件
                inputDocument.Close();
            }

            //保存，并清理内存
            if (outputDocument.PageCount > 0) outputDocument.Save(outputPdf);
            // Close runs whether or not anything was saved.
            outputDocument.Close();
        }

        static bool GetDotNetVersion(string version)
        {
            using (RegistryKey rk = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, "").OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
            {
                //逐个NDP子版本取值
                string NDP = "0";

                //查找NDP根目录下所有子项
                foreach (string keyName in rk.GetSubKeyNames())
                {
                    //只选取带v的子项
                    if (keyName.StartsWith("v"))
                    {
                        RegistryKey rkNDP = rk.OpenSubKey(keyName);

                        //取得对应版本
                        string ndp = (string)rkNDP.GetValue("Version", "");

                        //是否是最新版本
                        if (string.Compare(ndp, NDP) > 0)
                        {
                            NDP = ndp;
                        }

                        //是否存在带有子项子键
                        if (ndp == "")
                        {
                            //再次遍历查找子项子键下的NDP子版本
                            foreach (string subKeyName in rkNDP.GetSubKeyNames())
                            {
                                RegistryKey rkNDPsub1 = rkNDP.OpenSubKey(subKeyName);
                                ndp = (string)rkNDPsub1.GetValue("Version", "");

                                //是否是最新版本
                                if (string.Compare(ndp, NDP) > 0)
                                {
                                    NDP = ndp;
                                }
                            }
                        }
                    }
                }

                //版本不符则返回假
                if (string.Compare(NDP, version) <= 0)
                    return false;

                return true;
            }
        }
    }
}
