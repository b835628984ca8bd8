using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using OpenQA.Selenium.Support.UI;
using Xunit;

// The stand-in service stubs/Upstream.cs on 127.0.0.1:47124, started once for the chat tests.
public sealed class Upstream : IDisposable {
    public const string Url = "http://127.0.0.1:47124/openai";
    readonly Process process;

    public Upstream() {
        process = Process.Start(new ProcessStartInfo("dotnet", "run --file stubs/Upstream.cs -- 47124") { WorkingDirectory = Brainy.Root });
        // The first run compiles it first.
        for (int i = 0; i < 1200; i++) {
            // Tries to connect every 100 ms, up to 1200 times (about two minutes), because the
            // first run compiles the file first; a refused connection throws and is retried. If
            // the port never opens, the constructor still returns and the tests fail on their own.
            try { new TcpClient("127.0.0.1", 47124).Dispose(); return; } catch { Thread.Sleep(100); }
        }
    }

    public void Dispose() => process.Kill(true);
}

public class ChatTests : IClassFixture<Upstream> {
    /// <summary>
    /// ResponseHeadersRead lets the call return once the headers arrive, so the streamed test can
    /// time events as they are read; .Result blocks the test thread.
    /// </summary>
    static HttpResponseMessage Chat(string body) =>
        Brainy.Http.SendAsync(new HttpRequestMessage(HttpMethod.Post, "/") { Content = new StringContent(body, Encoding.UTF8, "application/json") },
            HttpCompletionOption.ResponseHeadersRead).Result;

    [Fact]
    public void WholeReplyIsRelayed() {
        using var b = new Brainy(Upstream.Url);
        var r = Chat("{\"messages\":[{\"role\":\"system\",\"content\":\"be brief\"},{\"role\":\"user\",\"content\":\"hi there\"}]}");
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var reply = JsonDocument.Parse(r.Content.ReadAsStringAsync().Result).RootElement.GetProperty("choices")[0].GetProperty("message");
        Assert.Equal("You said \"hi there\" (message 2)", reply.GetProperty("content").GetString());
    }

    [Fact]
    public void StreamedReplyArrivesAsEvents() {
        using var b = new Brainy(Upstream.Url);
        var r = Chat("{\"messages\":[{\"role\":\"user\",\"content\":\"one two three four five\"}],\"stream\":true}");
        var reader = new StreamReader(r.Content.ReadAsStreamAsync().Result);
        var clock = Stopwatch.StartNew();
        var events = new List<string>();
        // The reply splits on spaces into nine words, each sent 100 ms after the one before, so
        // the last event lands about 900 ms after the first. The 400 ms bound leaves room for
        // delay yet fails if Brainy buffered the whole reply.
        long first = -1;
        for (string line; (line = reader.ReadLine()) != null;) {
            // Blank lines between events and any other lines are skipped, and Substring(6) drops
            // the data prefix.
            if (!line.StartsWith("data: ")) continue;
            if (first < 0) first = clock.ElapsedMilliseconds;
            events.Add(line.Substring(6));
        }
        Assert.Equal("[DONE]", events[^1]);
        // Every piece after the first carries its leading space, so joining all deltas except
        // [DONE] rebuilds the reply exactly.
        Assert.Equal("You said \"one two three four five\" (message 1)",
            string.Concat(events.SkipLast(1).Select(e => JsonDocument.Parse(e).RootElement.GetProperty("choices")[0].GetProperty("delta").GetProperty("content").GetString())));
        // Relayed as it arrives: the first word comes well before the stand-in has finished.
        Assert.True(clock.ElapsedMilliseconds - first > 400);
    }

    // An empty conversation, whole and streamed, comes back with this status and body.
    static void BothAnswer(HttpStatusCode status, string error) {
        foreach (string body in new[] { "{\"messages\":[]}", "{\"messages\":[],\"stream\":true}" }) {
            var r = Chat(body);
            Assert.Equal(status, r.StatusCode);
            Assert.Equal(error, r.Content.ReadAsStringAsync().Result);
        }
    }

    [Fact]
    public void UpstreamErrorKeepsItsStatusAndBody() {
        using var b = new Brainy(Upstream.Url);
        BothAnswer(HttpStatusCode.BadRequest, "{\"error\":\"messages missing or empty\"}");
    }

    [Fact]
    public void NoUpstreamIsBadGateway() {
        // Nothing in these tests listens on 47125, so the connection to the upstream fails.
        using var b = new Brainy("http://127.0.0.1:47125/openai");
        BothAnswer(HttpStatusCode.BadGateway, "{\"error\":\"network\"}");
    }

    [Fact]
    public void ChatPageStreamsRepliesToTheWholeConversation() {
        using var b = new Brainy(Upstream.Url);
        var options = new ChromeOptions { BinaryLocation = "/usr/bin/chromium" };
        options.AddArguments("--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", "--disable-background-networking",
            "--disable-component-update", "--disable-sync");
        using var driver = new ChromeDriver(ChromeDriverService.CreateDefaultService("/usr/bin", "chromedriver"), options);
        driver.Navigate().GoToUrl("http://127.0.0.1:47123/?proxy=47123");
        var text = driver.FindElement(By.Id("text"));
        var log = driver.FindElement(By.Id("log"));
        var wait = new WebDriverWait(driver, TimeSpan.FromSeconds(20));

        // Input made only of spaces sends nothing, so the log gains no divs.
        text.SendKeys("   " + Keys.Enter);
        Assert.Empty(log.FindElements(By.TagName("div")));

        text.SendKeys("hello brainy" + Keys.Enter);
        wait.Until(d => log.Text.Contains("You said \"hello brainy\" (message 1)"));
        text.SendKeys("and again");
        driver.FindElement(By.Id("send")).Click();
        // Message 3: the page sent the first question and its reply along with the second.
        wait.Until(d => log.Text.Contains("You said \"and again\" (message 3)"));
        // Two questions and two replies, one div each.
        Assert.Equal(4, log.FindElements(By.TagName("div")).Count);
    }
}
