/*
 * Launches the agent under mono with different arguments and config files and checks exit codes,
 * console output and the startup log. A plain launch is refused with exit 0. A second instance
 * exits 4 while the test holds the instance lock. A missing config or a placeholder token exits 1,
 * and an unparseable config exits 2.
 */
using System.Text.Json.Nodes;
using EldeZa.PrintAgent;
using PrintAgentWin;
using Xunit;

namespace PrintAgent.Tests;

/// <summary>The agent's start, run as a user runs it: mono PrintAgentWin.exe …</summary>
public class AgentStartTests
{
    private static (int Exit, string Out, string Err) Agent(string args) => Repo.Run("mono", $"\"{Repo.Exe}\" {args}".Trim());

    private static string LastStartupLine() => File.ReadAllLines(MachineConfig.StartupLog).Last();

    [Fact]
    public void DirectLaunch_IsRefusedWithANoticeOnStandardError()
    {
        var (exit, _, err) = Agent("");
        Assert.Equal(0, exit);
        Assert.Contains("runs as a Windows Service", err);
        Assert.Contains("Direct interactive worker launch refused", LastStartupLine());
    }

    [Fact]
    public void SecondAgentProcess_ExitsWith4()
    {
        using var config = new MachineConfig();
        MachineConfig.Write("""{"Agent":{"Token":"abc"}}""");
        // The test takes the lock in its own process, so the spawned agent finds it held.
        Assert.True(WorkerInstanceGuard.TryAcquire(out var held, out _));
        using (held)
        {
            var (exit, _, err) = Agent("--console");
            Assert.Equal(4, exit);
            Assert.Contains("already running", err);
        }
    }

    [Fact]
    public void Console_WithoutUsableConfigExits1Or2()
    {
        using var config = new MachineConfig();
        File.Delete(MachineConfig.Path);
        var (exit, output, _) = Agent("--console");
        Assert.Equal(1, exit);
        Assert.Contains("Token missing/empty", output);
        // With no config file, the agent writes one whose Token is empty.
        Assert.Equal("", JsonNode.Parse(File.ReadAllText(MachineConfig.Path))!["Agent"]!["Token"]!.GetValue<string>());

        MachineConfig.Write("""{"Agent":{"Token":" PUT_TOKEN_HERE "}}""");
        // An upper-case --CONSOLE is accepted, and a blank-padded placeholder token still exits 1.
        Assert.Equal(1, Agent("--CONSOLE").Exit);

        MachineConfig.Write("""{"Agent":{"Token":"abc",""");
        (exit, _, var err) = Agent("--console");
        Assert.Equal(2, exit);
        Assert.Contains("Failed to load appsettings.json", err);
    }
}
