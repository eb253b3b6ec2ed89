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
    static readonly string Dll = Find();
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
