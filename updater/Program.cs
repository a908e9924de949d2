/*
 * Waits for the running program to exit, unpacks the update over its folder, deletes the archive
 * and restarts it, logging any failure to a temp file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

// Updater.exe <pid> <zip> <app folder> <exe>: chờ chương trình thoát, giải nén gói đè lên thư mục, chạy lại
static class Program
{
    static int Main(string[] a)
    {
        try
        {
            // GetProcessById throws ArgumentException when the process has already exited, so
            // waiting counts as done.
            try { Process.GetProcessById(int.Parse(a[0])).WaitForExit(); } catch (ArgumentException) { }
            using (var zip = ZipFile.OpenRead(a[1]))
                foreach (var e in zip.Entries)
                {
                    var dest = Path.Combine(a[2], e.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Entries with an empty Name are folders, so creating the directory is enough;
                    // existing files are overwritten.
                    if (e.Name != "") e.ExtractToFile(dest, true);
                }
            File.Delete(a[1]);
            // Under Mono the exe is started through mono with its path quoted.
            var mono = Type.GetType("Mono.Runtime") != null;
            Process.Start(new ProcessStartInfo(mono ? "mono" : a[3], mono ? "\"" + a[3] + "\"" : "") { WorkingDirectory = a[2], UseShellExecute = false });
            return 0;
        }
        catch (Exception ex)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "PackagingRecorderUpdater.log"), DateTime.Now + " " + ex + Environment.NewLine);
            return 1;
        }
    }
}
