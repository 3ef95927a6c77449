/*
 * Runs the console program in-process through reflection against throwaway farm files. Each test
 * checks the captured console text, the exit code and, for restarts, the timer service state. Main
 * swaps SHAREPOINT_FARM and Console.Out for the call and restores both in finally. Expected exit
 * codes are 0 on success, -1 when any server fails and -2 for bad arguments.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Xunit;

// Console and SHAREPOINT_FARM are process-wide: these tests run alone.
[CollectionDefinition("mlstadm", DisableParallelization = true)]
public class MlstadmCollection { }

[Collection("mlstadm")]
public class MlstadmTests
{
    /// <summary>
    /// Loaded by name once for all tests. Program.Main is not public, so it is looked up with
    /// NonPublic binding.
    /// </summary>
    static readonly Assembly Mlstadm = Assembly.Load("mlstadm");

    static string Farm(params string[] servers)
    {
        string file = Path.GetTempFileName();
        // Each server is listed with the Web and Timer services, in the order given. That order
        // sets the order of the output.
        File.WriteAllText(file, "<Farm timerServiceName=\"SPTimerV4\">" + string.Concat(servers.Select(s => $"<Server name=\"{s}\" services=\"Web Timer\" />")) + "</Farm>");
        return file;
    }

    // Program.Main in this process, on the given farm file, with the console captured.
    static (int code, string output) Main(string farm, params string[] args)
    {
        // Saved first so the finally block can put both back even when Main throws.
        string oldFarm = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
        TextWriter oldOut = Console.Out;
        StringWriter output = new StringWriter();
        Environment.SetEnvironmentVariable("SHAREPOINT_FARM", farm);
        Console.SetOut(output);
        try
        {
            MethodInfo main = Mlstadm.GetType("PelriRia.SharePoint.Statistics.mlstadm.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            return ((int)main.Invoke(null, new object[] { args }), output.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", oldFarm);
        }
    }

    /// <summary>
    /// Ends every line, the last one included, with the platform newline, as Console.WriteLine
    /// does.
    /// </summary>
    static string Lines(params string[] lines) => string.Concat(lines.Select(l => l + Environment.NewLine));

    static readonly string Usage = Lines("", "Command line error", "", "Usage:", "           mlstadm.exe -o mlstrestartsptimer", "           mlstadm.exe -o mlstcopyappbincontent");

    static string Restarted(string server) => Lines(
        $"Restarting SharePoint 2010 Timer service on server {server}...",
        "The SharePoint 2010 Timer service is stopping.",
        "The SharePoint 2010 Timer service was stopped successfully.",
        "The SharePoint 2010 Timer service is starting.",
        "The SharePoint 2010 Timer service was started successfully.",
        "");

    [Fact]
    public void RestartSPTimerStopsAndStartsTheTimerService()
    {
        var (code, output) = Main(Farm("localhost"), "-o", "mlstrestartsptimer");

        // A blank line comes first. The success line follows the restart block's trailing blank
        // line.
        Assert.Equal(Lines("", Restarted("localhost") + "Operation completed successfully"), output);
        Assert.Equal(0, code);
        Assert.Equal(ServiceControllerStatus.Running, new ServiceController("SPTimerV4", "localhost").Status);
    }

    [Fact]
    public void CopyAppBinContentStartsStsadmOnTheWebServersAndFailsOnTheUnreachableOne()
    {
        var (code, output) = Main(Farm("localhost", "sp02.invalid"), "-o", "mlstcopyappbincontent");

        // The build puts the stsadm stand-in under the SharePoint folder beside the binaries.
        string command = $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "15", "BIN", "stsadm.exe")}\" -o copyappbincontent";
        Assert.Equal(Lines("", $"Executing \"{command}\" on server localhost...", "Command started successfully...", "",
            $"Executing \"{command}\" on server sp02.invalid...", "The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", "",
            "Operation completed with errors"), output);
        Assert.Equal(-1, code);
    }

    [Fact]
    public void AnUnreachableServerFailsTheRunButTheOthersAreStillDone()
    {
        new ServiceController("SPTimerV4", "localhost").Stop();   // so Running afterwards shows localhost was still done

        // The unreachable server is listed first, showing that a failure does not stop the run
        // before localhost.
        var (code, output) = Main(Farm("sp02.invalid", "localhost"), "-o", "mlstrestartsptimer");

        Assert.Equal(Lines("", "Restarting SharePoint 2010 Timer service on server sp02.invalid...", "The SharePoint 2010 Timer service is stopping.",
            "Cannot open Service Control Manager on computer 'sp02.invalid'. This operation might require other privileges.", "",
            Restarted("localhost") + "Operation completed with errors"), output);
        Assert.Equal(-1, code);
        Assert.Equal(ServiceControllerStatus.Running, new ServiceController("SPTimerV4", "localhost").Status);
    }

    [Fact]
    public void WrongArgumentsPrintTheUsage()
    {
        // Covers no arguments, a missing operation name, a wrong switch and an unknown operation.
        // Each is run without a farm variable.
        foreach (string[] args in new[] { new string[0], new[] { "-o" }, new[] { "-x", "mlstrestartsptimer" }, new[] { "-o", "mlstrestart" } })
            Assert.Equal((-2, Usage), Main(null, args));
    }
}
