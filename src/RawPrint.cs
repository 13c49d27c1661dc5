/*
 * Reads all of standard input as raw bytes and sends them unchanged to the Windows printer named
 * by the single argument, through the spooler's open, start-document, start-page, write, end-page
 * and end-document calls in that order. The started and pageStarted flags record how far that
 * sequence got, so the finally block can abort an unfinished job and close the handle. A wrong
 * argument count, a name over 256 characters, or empty or oversized input returns 2 before any
 * printer is opened.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

public class RawPrint {
    /// <summary>
    /// Sequential Unicode layout lets this class marshal as the level-1 document info passed to
    /// StartDocPrinter, with fields in the order name, output file, data type; "RAW" asks the
    /// spooler to pass bytes through unchanged.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class DocInfo { public string name = "Velbeto receipt"; public string output = null; public string type = "RAW"; }

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern int StartDocPrinter(IntPtr handle, int level, [In] DocInfo info);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool StartPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool EndPagePrinter(IntPtr handle);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool EndDocPrinter(IntPtr handle);
    [DllImport("winspool.drv")] static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv")] static extern bool AbortPrinter(IntPtr handle);

    /// <summary>
    /// SetLastError on the imports keeps the failing call's error code readable here for the
    /// exception.
    /// </summary>
    static void Check(bool success) { if (!success) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); }

    public static int Main(string[] args) {
        IntPtr handle = IntPtr.Zero; bool started = false; bool pageStarted = false;
        try {
            if (args.Length != 1 || args[0].Length > 256) return 2;
            using var stdin = Console.OpenStandardInput();
            using var data = new MemoryStream();
            var buffer = new byte[8192]; int n;
            while ((n = stdin.Read(buffer, 0, buffer.Length)) > 0) {
                data.Write(buffer, 0, n);
                // Checked after each chunk, so input of 4 MiB plus one byte already fails.
                if (data.Length > 4 * 1024 * 1024) return 2;
            }
            var bytes = data.ToArray();
            if (bytes.Length == 0) return 2;
            Check(OpenPrinter(args[0], out handle, IntPtr.Zero));
            Check(StartDocPrinter(handle, 1, new DocInfo()) != 0);
            started = true;
            Check(StartPagePrinter(handle));
            pageStarted = true;
            Check(WritePrinter(handle, bytes, bytes.Length, out int written));
            Check(written == bytes.Length);
            Check(EndPagePrinter(handle));
            Check(EndDocPrinter(handle));
            // Cleared once the job ends normally, so finally does not abort a finished job.
            started = false;
            return 0;
        } catch (Exception exception) {
            Console.Error.WriteLine(exception.Message);
            // Exit code 3 means a page had begun when the failure happened; 1 means it failed
            // earlier.
            return pageStarted ? 3 : 1;
        } finally {
            if (started) AbortPrinter(handle);
            if (handle != IntPtr.Zero) ClosePrinter(handle);
        }
    }
}
