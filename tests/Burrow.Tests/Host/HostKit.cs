using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Burrow.Tests.Host;

/// <summary>
/// The built example host (example/Host/bin/&lt;configuration&gt;/net10.0/Host.dll) on a temp folder of
/// its own, deleted at the end. Each Run is one start of the host: the commands go to its standard
/// input and its standard output comes back.
/// </summary>
sealed class HostRun : IDisposable
{
    internal static readonly string Dll = Find();
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "burrow-host-" + Guid.NewGuid().ToString("N"));

    static string Find()
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "Burrow.sln"))) root = root.Parent;
        return Path.Combine(root.FullName, "example", "Host", "bin", bin.Parent.Name, bin.Name, "Host.dll");
    }

    public string Run(params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Dll);
        start.ArgumentList.Add(Folder);
        using var host = Process.Start(start);
        var output = host.StandardOutput.ReadToEndAsync();
        var error = host.StandardError.ReadToEndAsync();
        host.StandardInput.Write(string.Join("\n", commands) + "\n");
        host.StandardInput.Close();
        Assert.True(host.WaitForExit(120_000), "the host did not end");
        Assert.Equal("", error.Result);
        Assert.Equal(0, host.ExitCode);
        return output.Result;
    }

    /// <summary>The output lines that follow the echo of the given command (up to the next command).</summary>
    public static string After(string output, string command) =>
        string.Join("\n", output.Split('\n').SkipWhile(l => l != "> " + command).Skip(1).TakeWhile(l => !l.StartsWith("> ")));

    public void Dispose()
    {
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}

/// <summary>
/// One of two hosts on 127.0.0.1 (Host.dll &lt;folder&gt; --server|--join &lt;port&gt;), driven as a player
/// plays: Do writes commands and returns their output, read up to the echo of a closing comment.
/// </summary>
sealed class HostPeer : IDisposable
{
    readonly string folder, flag;
    readonly int port;
    Process host;
    System.Collections.Concurrent.BlockingCollection<string> lines;

    public HostPeer(string folder, string flag, int port)
    {
        (this.folder, this.flag, this.port) = (folder, flag, port);
        Start();
    }

    /// <summary>A free port: one the system gives to a listener that is then let go.</summary>
    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Start()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        foreach (string arg in new[] { HostRun.Dll, folder, flag, port.ToString() }) start.ArgumentList.Add(arg);
        var read = lines = new();
        host = Process.Start(start);
        host.OutputDataReceived += (_, e) => { if (e.Data != null) read.Add(e.Data); };
        host.BeginOutputReadLine();
    }

    public string Do(params string[] commands)
    {
        foreach (string command in commands.Append("# done")) host.StandardInput.WriteLine(command);
        var output = new System.Text.StringBuilder();
        for (var end = DateTime.UtcNow.AddSeconds(12); lines.TryTake(out string line, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds));)
        {
            if (line == "# done") return output.ToString();
            output.Append(line).Append('\n');
        }
        Assert.Fail($"{flag}: no end of \"{commands[^1]}\" in:\n{output}");
        return null;
    }

    /// <summary>Quits (the game saves) and starts again on the same folder.</summary>
    public void Restart()
    {
        host.StandardInput.WriteLine("quit");
        Assert.True(host.WaitForExit(10_000));
        Start();
    }

    public void Dispose()
    {
        if (!host.HasExited) host.Kill(true);
        host.WaitForExit();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }
}
