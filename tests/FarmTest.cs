using System;
using System.IO;

// Base of the tests that load a farm file in this process: SHAREPOINT_FARM is process-wide, so a
// test points it at a farm file of its own and it is restored afterwards.
public abstract class FarmTest : IDisposable
{
    // The solution's folder, whose Features the farm files name.
    protected static readonly string Solution = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../002_My/src/NorraNo"));

    readonly string oldFarm = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");

    public void Dispose() => Environment.SetEnvironmentVariable("SHAREPOINT_FARM", oldFarm);

    protected static void UseFarm(string farmXml)
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, farmXml);
        Environment.SetEnvironmentVariable("SHAREPOINT_FARM", file);
    }
}
