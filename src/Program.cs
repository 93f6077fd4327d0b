/*
 * Downloads a versioned executable from a URL built from the command-line arguments, stops the
 * process with the given id, overwrites the local executable with the downloaded bytes and starts
 * it. Main buffers the whole download before calling TerminateProcess, so a failed download leaves
 * the running target untouched. TerminateProcess returns null when there is nothing to stop and
 * the process object otherwise; Main goes on only if that process has exited. Every outcome is
 * appended to Log/log.txt under the current directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace Updater;
internal class Program
{
    /// <summary>
    /// ARGS[0] is this program's own path, so the fields below need at least four more arguments:
    /// file name, process id, version and base URL.
    /// </summary>
    private static readonly string[] ARGS = Environment.GetCommandLineArgs();
    private static readonly string ARG_TARGET_FILE = ARGS[1].Trim();
    private static readonly int ARG_TARGET_PID = Convert.ToInt32(ARGS[2].Trim());
    private static readonly string ARG_TARGET_VERSION = ARGS[3].Trim();
    /// <summary>
    /// With base URL base and file App, this gives base/App.
    /// </summary>
    private static readonly string CDN_URL = $"{ARGS[4].Trim()}/{ARG_TARGET_FILE}";
    /// <summary>
    /// With file App and version 1.2, this gives GEM_App_v1.2.exe, while the local name below is
    /// GEM_App.exe.
    /// </summary>
    private static readonly string REMOTE_TARGET_EXE_NAME = $"GEM_{ARG_TARGET_FILE}_v{ARG_TARGET_VERSION}.exe";
    private static readonly string LOCAL_TARGET_EXE_NAME = $"GEM_{ARG_TARGET_FILE}.exe";

    private static readonly string CURRENT_DIRECTORY = Directory.GetCurrentDirectory();

    //----- [M A I N] ---------------------------------------------------------
    private static void Main(string[] args)
    {
        try
        {
            HttpClient client = new HttpClient();
            string remote_url = $"{CDN_URL}/{REMOTE_TARGET_EXE_NAME}";

            // Result blocks until the response arrives; a failed request throws here, before any
            // process is stopped, and is logged as FAIL below.
            using(var stream = client.GetStreamAsync(remote_url).Result)
            {
                List<byte> buf = new List<byte>();

                // Reads one byte at a time until ReadByte returns -1 at end of stream.
                while (stream.CanRead)
                {
                    int read = stream.ReadByte();

                    if (read < 0)
                        break;

                    buf.Add((byte)read);
                }

                Process? process = TerminateProcess(ARG_TARGET_PID);
                // If the target is still running after the wait, Main returns without writing the
                // file or logging anything.
                if (process != null && process.HasExited == false)
                    return;

                // Overwrites any existing local executable with the downloaded bytes.
                File.WriteAllBytes(Path.Combine(CURRENT_DIRECTORY, LOCAL_TARGET_EXE_NAME), buf.ToArray());
                Process.Start(Path.Combine(CURRENT_DIRECTORY, LOCAL_TARGET_EXE_NAME));
                
                // LOG - Success File IO
                string logDirectoryPath = Path.Combine(Environment.CurrentDirectory, "Log");
                string logFilePath = Path.Combine(logDirectoryPath, "log.txt");

                if (Directory.Exists(logDirectoryPath) == false)
                    Directory.CreateDirectory(logDirectoryPath);
                // The using closes the handle from File.Create before the StreamWriter below opens
                // the file in append mode.
                if (File.Exists(logFilePath) == false)
                    using (File.Create(logFilePath)) { }

                using (StreamWriter w = new StreamWriter(logFilePath, true, System.Text.Encoding.Default))
                {
                    w.WriteLine("");
                    w.WriteLine($"[{DateTime.Now}] SUCCESS !!");
                }
            }
        }
        catch (Exception ex)
        {
            string logDirectoryPath = Path.Combine(Environment.CurrentDirectory, "Log");
            string logFilePath = Path.Combine(logDirectoryPath, "log.txt");

            if (Directory.Exists(logDirectoryPath) == false)
                Directory.CreateDirectory(logDirectoryPath);
            if (File.Exists(logFilePath) == false)
                using (File.Create(logFilePath)) { }

            using (StreamWriter w = new StreamWriter(logFilePath, true, System.Text.Encoding.Default))
            {
                w.WriteLine("");
                // The header names the file and version, so entries from several targets can be
                // told apart.
                w.WriteLine($"[{DateTime.Now}] =============== {ARG_TARGET_FILE} : {ARG_TARGET_VERSION}");
                w.WriteLine($"[{DateTime.Now}] [Type] {ex.GetType()}");
                w.WriteLine($"[{DateTime.Now}] [Message] {ex.Message}");
                w.WriteLine($"[{DateTime.Now}] [Stack] {ex.StackTrace}");
                w.WriteLine($"[{DateTime.Now}] FAIL !!");
            }
        }
    }


    //----- [FUNCTION] --------------------------------------------------------
    private static Process? TerminateProcess(int targetPid)
    {
        // An id of 0 means there is no process to stop, so the update proceeds.
        if (targetPid == 0)
            return null;

        try
        {
            // Throws ArgumentException when no process has this id, handled below as already gone.
            Process process = Process.GetProcessById(targetPid);

            // CloseMainWindow returns false when there is no main window to close, in which case
            // the process is killed; otherwise this waits without limit for it to exit.
            if (process.CloseMainWindow() == false)
                process.Kill();
            else
                process.WaitForExit();

            // A second wait of at most 1000 ms, so that after Kill the process has time to exit
            // before Main checks HasExited.
            process.WaitForExit(1000);

            return process;
        }
        catch (ArgumentException ex)
        {
            // LOG - Path.Combine
            string logDirectoryPath = Path.Combine(Environment.CurrentDirectory, "Log");
            string logFilePath = Path.Combine(logDirectoryPath, "log.txt");

            if (Directory.Exists(logDirectoryPath) == false)
                Directory.CreateDirectory(logDirectoryPath);
            if (File.Exists(logFilePath) == false)
                using (File.Create(logFilePath)) { }

            // LOG - Catch At File IO
            using (StreamWriter w = new StreamWriter(logFilePath, true, System.Text.Encoding.Default))
            {
                w.WriteLine("");
                w.WriteLine($"[{DateTime.Now}] =============== {ARG_TARGET_FILE} : {ARG_TARGET_VERSION}");
                w.WriteLine($"[{DateTime.Now}] [Type] {ex.GetType()}");
                w.WriteLine($"[{DateTime.Now}] [Message] {ex.Message}");
                w.WriteLine($"[{DateTime.Now}] [Stack] {ex.StackTrace}");
                // PASS records that a missing process is not a failure; the null return lets Main
                // continue.
                w.WriteLine($"[{DateTime.Now}] PASS !!");
            }

            return null;
        }
        catch
        {
            // Any other exception goes to Main's catch and is logged as FAIL.
            throw;
        }
    }
}
