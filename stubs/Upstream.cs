// Stand-in for the text-generation service Brainy relays to; no language model. It answers
// OpenAI-style chat bodies with a reply computed from the request, whole or as Server-Sent Events.
// Run: dotnet run --file stubs/Upstream.cs -- <port>   (default 47124, 127.0.0.1 only)
#:property PublishAot=false
using System.Net;
using System.Text;
using System.Text.Json;

// Echoes the last user message and the message count, answering each request on a pool thread.
// Unlike the OpenAI chat API, it needs no Authorization header, replies with choices only (no id,
// model or usage), and gives an error as a plain string rather than an object.
string port = args.Length > 0 ? args[0] : "47124";
var listener = new HttpListener();
listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
listener.Start();
Console.WriteLine("Upstream stand-in on 127.0.0.1:" + port);
while (true) {
    var ctx = listener.GetContext();
    ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
}

static void Answer(HttpListenerContext ctx) {
    var res = ctx.Response;
    try {
        string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
        JsonElement root, messages;
        try { root = JsonDocument.Parse(body).RootElement; }
        catch (JsonException) { Fail(res, "body is not JSON"); return; }
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("messages", out messages)
            || messages.ValueKind != JsonValueKind.Array || messages.GetArrayLength() == 0) {
            Fail(res, "messages missing or empty"); return;
        }
        string said = "";
        foreach (var m in messages.EnumerateArray())
            if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("role", out var role) && role.GetString() == "user"
                && m.TryGetProperty("content", out var content))
                said = content.ToString();
        string reply = "You said \"" + said + "\" (message " + messages.GetArrayLength() + ")";

        if (!(root.TryGetProperty("stream", out var stream) && stream.ValueKind == JsonValueKind.True)) {
            Send(res, 200, new { choices = new[] { new { message = new { role = "assistant", content = reply } } } });
            return;
        }
        res.ContentType = "text/event-stream";
        res.SendChunked = true;
        var o = res.OutputStream;
        string[] words = reply.Split(' ');
        for (int i = 0; i < words.Length; i++) {
            string piece = (i == 0 ? "" : " ") + words[i];
            Event(o, JsonSerializer.Serialize(new { choices = new[] { new { delta = new { content = piece } } } }));
            // A pause between words, so a reader sees the reply grow.
            Thread.Sleep(100);
        }
        Event(o, "[DONE]");
        res.Close();
    } catch (Exception e) {
        Console.Error.WriteLine(e.Message);
        res.Abort();
    }
}

static void Event(Stream o, string data) {
    byte[] b = Encoding.UTF8.GetBytes("data: " + data + "\n\n");
    o.Write(b, 0, b.Length);
    o.Flush();
}

static void Fail(HttpListenerResponse res, string error) => Send(res, 400, new { error });

static void Send(HttpListenerResponse res, int status, object value) {
    byte[] b = JsonSerializer.SerializeToUtf8Bytes(value);
    res.StatusCode = status;
    res.ContentType = "application/json";
    res.ContentLength64 = b.Length;
    res.OutputStream.Write(b, 0, b.Length);
    res.Close();
}
