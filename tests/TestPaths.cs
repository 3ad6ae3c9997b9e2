using System;
using System.IO;

static class TestPaths
{
    public static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "processalert-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// The repository's stubs folder, found above the test assembly.
    /// </summary>
    public static string Stubs()
    {
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
            if (Directory.Exists(Path.Combine(dir.FullName, "stubs"))) return Path.Combine(dir.FullName, "stubs");
        throw new DirectoryNotFoundException("stubs");
    }

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
