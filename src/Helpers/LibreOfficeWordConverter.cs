/*
 * Converts RTF text to another format, docx by default, by running LibreOffice headless.
 * ConvertRtfAsync writes the RTF to a GUID-named file in a shared temp subfolder and runs soffice
 * --convert-to into that same folder. It waits for the process to exit off the UI thread, then
 * copies the expected output over the target. If the output is missing it shows a dialog and
 * returns without an exception and without touching the target.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Threading.Tasks;

namespace alteNor.Helpers
{
    public static class LibreOfficeWordConverter
    {
        
        public static async Task ConvertRtfToDocxAsync(string rtf,
                                                       string targetDocxPath,
                                                       string sofficePath,
                                                       XamlRoot xamlRoot)
        {
            await ConvertRtfAsync(
                rtf,
                targetDocxPath,
                "docx",
                sofficePath,
                xamlRoot);
        }

        public static async Task ConvertRtfAsync(
        string rtf,
        string targetPath,
        string format,
        string sofficePath,
        XamlRoot xamlRoot)
        {
            // All conversions share this folder, which is created if absent. The GUID base name
            // keeps concurrent runs from colliding.
            string tempDir =
                Path.Combine(
                    Path.GetTempPath(),
                    "alteNor_gen");

            Directory.CreateDirectory(tempDir);

            string baseName =
                Guid.NewGuid()
                    .ToString("N");

            string tempRtf =
                Path.Combine(
                    tempDir,
                    baseName + ".rtf");

            // LibreOffice names its output after the input's base name with the format as the
            // extension, so "abc.rtf" with "docx" produces "abc.docx" here.
            string tempOut =
                Path.Combine(
                    tempDir,
                    baseName + "." + format);

            // The RTF string is written with code page 1253 rather than the default UTF-8.
            await File.WriteAllTextAsync(
                tempRtf,
                rtf,
                System.Text.Encoding
                    .GetEncoding(1253));

            // ArgumentList passes each value as its own argument, so paths with spaces need no
            // manual quoting.
            var psi =
                new System.Diagnostics.ProcessStartInfo
                {
                    FileName = sofficePath,

                    ArgumentList =
                    {
                        "--headless",
                        "--nologo",
                        "--nolockcheck",
                        "--convert-to",
                        format,
                        "--outdir",
                        tempDir,
                        tempRtf
                    },

                    UseShellExecute = false,
                    CreateNoWindow = true
                };

            using var proc =
                System.Diagnostics.Process
                    .Start(psi);

            // WaitForExit runs on the thread pool so the UI thread is not blocked. The exit code
            // is not read, and success is judged only by whether the output file exists.
            if (proc != null)
                await Task.Run(
                    () => proc.WaitForExit()
                );

            if (!File.Exists(tempOut))
            {
                var dlg =
                    new ContentDialog
                    {
                        Title =
                            "Conversion failed",

                        Content =
                            $"LibreOffice failed to generate the ." +
                            $"{format} file.",

                        CloseButtonText = "OK",
                        XamlRoot = xamlRoot
                    };
                await dlg.ShowAsync();
                return;
            }

            // Overwrite is on, so an existing file at targetPath is replaced.
            File.Copy(
                tempOut,
                targetPath,
                true);

            // Cleanup failures are ignored. The conversion already succeeded once the copy is
            // done.
            try
            {
                File.Delete(tempRtf);
            }
            catch
            {
            }

            try
            {
                File.Delete(tempOut);
            }
            catch
            {
            }
        }
    }
}
