// tests share the process's current folder, console and stand-in processes
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Paths of the stand-ins under stubs/, found from the test's output folder, and free ports.</summary>
static class Stubs
{
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "Solution.slnx")) ? folder : FindRoot(Path.GetDirectoryName(folder));

    public static string Get(params string[] parts) => Path.Combine(Root, "stubs", Path.Combine(parts));

    public static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        // The port is released before use, so another process could take it in between.
        probe.Stop();
        return port;
    }
}
