using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

// The tests share port 47123, so none run in parallel.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// The built Brainy.exe under mono with --serve-only, as a user starts it; killed on Dispose.
sealed class Brainy : IDisposable {
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:47123") };
    public readonly Process Process;
    public readonly string DataHome = Directory.CreateTempSubdirectory("brainy").FullName;

    public Brainy(string upstream = null) {
        var start = new ProcessStartInfo("mono", Path.Combine(Root, "src/bin/Debug/net48/Brainy.exe") + " --serve-only");
        start.Environment["XDG_DATA_HOME"] = DataHome;
        if (upstream != null) start.Environment["BRAINY_UPSTREAM"] = upstream;
        Process = Process.Start(start);
        // Ready once it answers /ping, or gone when the port was held.
        for (int i = 0; i < 100 && !Process.HasExited; i++) {
            try { if (Http.GetStringAsync("/ping").Result == "brainy") return; } catch { }
            Thread.Sleep(100);
        }
    }

    public void Dispose() {
        if (!Process.HasExited) Process.Kill();
        Process.WaitForExit();
    }

    // Sends a request as written and returns the whole answer.
    public static string Raw(string request) {
        using var c = new TcpClient("127.0.0.1", 47123);
        var s = c.GetStream();
        s.Write(Encoding.ASCII.GetBytes(request));
        return new StreamReader(s).ReadToEnd();
    }

    static string FindRoot(string dir) =>
        File.Exists(Path.Combine(dir, "src/Brainy.csproj")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
}
