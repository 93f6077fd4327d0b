/*
 * Runs the built updater end to end against a real running program and a local HTTP server. The
 * constructor writes a shell script as the installed program, starts it, and serves the new bytes
 * at one path on a free loopback port, with 404 for any other path. Update launches the updater
 * with the folder name, pid, version and base URL, waits for it to exit, and returns the trimmed
 * log. The tests check the installed bytes, whether the old process exited, and how the log ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Updater.Tests;

// Each test runs the built Updater.dll the way a user does, in a fresh folder that holds a running
// GEM_App.exe, against a CDN on 127.0.0.1 that serves only App/GEM_App_v2.0.exe.
public class UpdaterTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("updater-").FullName;
    private readonly string installed;
    /// <summary>
    /// The old script sleeps for a minute, so it is still running when the updater starts.
    /// </summary>
    private readonly byte[] oldVersion = Encoding.ASCII.GetBytes("#!/bin/sh\nexec sleep 60\n");
    /// <summary>
    /// The new script writes a marker file in its working folder, which shows that it was
    /// restarted.
    /// </summary>
    private readonly byte[] newVersion = Encoding.ASCII.GetBytes("#!/bin/sh\necho ran > marker\n");
    private readonly HttpListener cdn = new();
    private readonly string cdnUrl;
    private readonly Process old;

    public UpdaterTests()
    {
        installed = Path.Combine(dir, "GEM_App.exe");
        File.WriteAllBytes(installed, oldVersion);
        // The execute bit lets Process.Start run the script directly.
        File.SetUnixFileMode(installed, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        old = Process.Start(new ProcessStartInfo(installed) { WorkingDirectory = dir })!;

        // Binding port 0 makes the OS choose a free port, which the HttpListener then reuses once
        // the probe is stopped.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        cdnUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        cdn.Prefixes.Add(cdnUrl + "/");
        cdn.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await cdn.GetContextAsync();
                if (context.Request.Url!.AbsolutePath == "/App/GEM_App_v2.0.exe")
                    context.Response.OutputStream.Write(newVersion);
                else
                    context.Response.StatusCode = 404;
                // Close sends the response, so a 404 goes out with an empty body.
                context.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        old.Kill();
        cdn.Close();
    }

    private string Update(int pid, string version)
    {
        string dll = Path.Combine(AppContext.BaseDirectory, "Updater.dll");
        var start = new ProcessStartInfo("dotnet", [dll, "App", pid.ToString(), version, cdnUrl]) { WorkingDirectory = dir };
        using (var updater = Process.Start(start)!)
            updater.WaitForExit();
        // TrimEnd lets EndsWith and the trailing $ ignore a final newline.
        return File.ReadAllText(Path.Combine(dir, "Log", "log.txt")).TrimEnd();
    }

    [Fact]
    public void UpdateReplacesAndRestartsTheRunningProgram()
    {
        string log = Update(old.Id, "2.0");

        Assert.True(old.HasExited);
        Assert.Equal(newVersion, File.ReadAllBytes(installed));
        // The restarted program runs on its own, so this polls for up to 10000 ms for the marker.
        Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(dir, "marker")), 10000));
        Assert.EndsWith("SUCCESS !!", log);
    }

    [Fact]
    public void VersionTheCdnLacksFailsAndLeavesTheProgramAlone()
    {
        string log = Update(old.Id, "3.0");

        Assert.Contains("404", log);
        Assert.EndsWith("FAIL !!", log);
        Assert.Equal(oldVersion, File.ReadAllBytes(installed));
        Assert.False(old.HasExited);
    }

    [Fact]
    public void PidNotRunningPassesAndTheUpdateGoesOn()
    {
        // Waiting ensures the pid handed to the updater belongs to no live process.
        old.Kill();
        old.WaitForExit();

        string log = Update(old.Id, "2.0");

        // The pattern uses (.|\n) because . does not match newlines in a multi-line log.
        Assert.Matches(@"is not running\.(.|\n)*PASS !!(.|\n)*SUCCESS !!$", log);
        Assert.Equal(newVersion, File.ReadAllBytes(installed));
    }
}
