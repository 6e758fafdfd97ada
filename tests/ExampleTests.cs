/*
 * Runs the example program as a child process with the WeatherRegistry option and a fresh
 * temporary config directory. It feeds the program a fixed command script on standard input, then
 * checks the exit code, the printed replies and the config file the program writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Pelriza.ImmersiveVisor.Tests;

public class ExampleTests
{
    [Fact]
    public void TheExampleRunsTheCommandsItReads()
    {
        var dir = Directory.CreateTempSubdirectory("visor-example").FullName;
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--weatherregistry", "--config", dir })
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = dir,
        };
        using var example = Process.Start(start);
        example.StandardInput.Write("join\nmodded Drizzle\nframes 31\nfly away\ndamage 20 Sideways\ndamage 20 Mauling\nframes 1\nshow\n");
        // Closing standard input ends the script, so the example reaches end of input and exits
        // instead of waiting for more commands.
        example.StandardInput.Close();
        // All output is read before WaitForExit, because waiting first could stall once the child
        // fills the redirected output pipe.
        var output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();

        Assert.Equal(0, example.ExitCode);
        Assert.Contains("bundle loaded. Blur: OK, Flakes: OK, Weather: OK", output);
        Assert.Contains("unknown command: fly away", output);
        Assert.Contains("bad arguments: damage 20 Sideways", output);
        Assert.Contains("rain on MainCamera: intensity 1", output);
        Assert.Contains("_CrackLevel=1", output);
        Assert.True(File.Exists(Path.Combine(dir, Plugin.Guid + ".cfg")));
    }
}
