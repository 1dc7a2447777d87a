/*
 * Stand-in for the remote-support client "BriraTro Remote.exe" that the launcher ships. It prints
 * what the launcher handed it, waits BRIRATRO_STUB_SECONDS and exits with BRIRATRO_STUB_EXIT.
 */
using System;
using System.IO;
using System.Threading;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.WriteLine("args: " + string.Join(" ", args));
        Console.WriteLine("folder: " + Environment.CurrentDirectory);
        Console.WriteLine("org_token: " + File.ReadAllText("org_token"));
        Console.WriteLine("BRIRATRO_API_BASE: " + Environment.GetEnvironmentVariable("BRIRATRO_API_BASE"));
        string config = Environment.GetEnvironmentVariable("BRIRATRO_AGENT_CONFIG");
        Console.WriteLine("BRIRATRO_AGENT_CONFIG: " + config + (config == null ? "" : " " + File.ReadAllText(config)));
        Thread.Sleep(1000 * int.Parse(Environment.GetEnvironmentVariable("BRIRATRO_STUB_SECONDS") ?? "0"));
        return int.Parse(Environment.GetEnvironmentVariable("BRIRATRO_STUB_EXIT") ?? "0");
    }
}
