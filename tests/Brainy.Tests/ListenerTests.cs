/*
 * Checks the Brainy listener over HTTP and over raw sockets: the ping and page routes, the copy of
 * the page written under DataHome, the private-network preflight, the rejection of bad POST
 * bodies, and that a second instance quits while the first holds the port.
 */
using System.Net;
using Xunit;

public class ListenerTests {
    [Fact]
    public void ServesPingPageAnd404AndWritesThePage() {
        using var b = new Brainy();
        Assert.Equal("brainy", Brainy.Http.GetStringAsync("/ping").Result);
        byte[] page = File.ReadAllBytes(Path.Combine(Brainy.Root, "src/brainy.html"));
        // The query string does not change the route; both / and /index.html return the exact
        // bytes of src/brainy.html.
        Assert.Equal(page, Brainy.Http.GetByteArrayAsync("/?proxy=47123").Result);
        Assert.Equal(page, Brainy.Http.GetByteArrayAsync("/index.html").Result);
        Assert.Equal(HttpStatusCode.NotFound, Brainy.Http.GetAsync("/other").Result.StatusCode);
        Assert.Equal(page, File.ReadAllBytes(Path.Combine(b.DataHome, "Brainy/brainy.html")));
    }

    [Fact]
    public void PreflightAllowsPrivateNetwork() {
        using var b = new Brainy();
        string answer = Brainy.Raw("OPTIONS / HTTP/1.1\r\nHost: x\r\n\r\n");
        Assert.StartsWith("HTTP/1.1 204", answer);
        Assert.Contains("Access-Control-Allow-Private-Network: true", answer);
    }

    [Fact]
    public void PostWithoutBodyOrTooLongIsBadRequest() {
        using var b = new Brainy();
        Assert.StartsWith("HTTP/1.1 400", Brainy.Raw("POST / HTTP/1.1\r\nHost: x\r\n\r\n"));
        // The first POST has no body; the second declares 2000001 bytes, sends none, and must
        // still be refused.
        Assert.StartsWith("HTTP/1.1 400", Brainy.Raw("POST / HTTP/1.1\r\nHost: x\r\nContent-Length: 2000001\r\n\r\n"));
    }

    [Fact]
    public void SecondHelperExitsWhileThePortIsHeld() {
        using var first = new Brainy();
        using var second = new Brainy();
        Assert.True(second.Process.WaitForExit(5000));
        Assert.False(first.Process.HasExited);
    }
}
