/*
 * Serves an embedded HTML page from a loopback HTTP listener, relays that page's JSON POST
 * requests to an upstream HTTPS endpoint, and opens the page in a browser app window. Main loads
 * the page resource into memory and writes it to a local-app-data folder before it tries to bind
 * the fixed port. It then runs Serve on a background thread, which hands each connection to Handle
 * on the thread pool. Handle parses the request head by hand, answers ping, page and preflight
 * requests itself, and forwards bodies upstream, streaming the reply when the body asks for it.
 * Page and Upstream are shared by all handler threads and are written only before the listener
 * starts.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;

class Program {
    /// <summary>
    /// The fixed loopback port is used both for binding and as the proxy query value in the page
    /// URL, so every instance looks for the same helper.
    /// </summary>
    const int Port = 47123;
    /// <summary>
    /// Main fills this once, before the listener starts; after that, handler threads only read it.
    /// </summary>
    static byte[] Page = new byte[0];
    // The relay's target, read once; BRAINY_UPSTREAM points it at another service.
    static string Upstream = Environment.GetEnvironmentVariable("BRAINY_UPSTREAM") ?? "https://text.pollinations.ai/openai";

    // Is a Brainy listener already answering on the port?
    static bool HelperIsBrainy() {
        // Any failure, such as nothing listening, the 3-second timeout, or a non-success status
        // raised as a WebException, yields false. Only a body that trims to exactly "brainy"
        // counts, so another service on the port gives false.
        try {
            var r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + "/ping");
            r.Timeout = 3000;
            using (var resp = (HttpWebResponse)r.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream()))
                return sr.ReadToEnd().Trim() == "brainy";
        } catch { return false; }
    }

    [STAThread]
    static void Main(string[] args) {
        // If the runtime rejects TLS 1.3, fall back to TLS 1.2 so the HTTPS calls still work.
        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
        catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
        // Exceptions from setup or launch end in the message box below instead of terminating the
        // process.
        try {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Brainy");
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "brainy.html");
            // If no manifest resource has exactly this name, GetManifestResourceStream returns
            // null and CopyTo throws, which the message box reports.
            using (var s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("brainy.html")) {
                using (var m = new MemoryStream()) { s.CopyTo(m); Page = m.ToArray(); }
            }
            // The disk copy is rewritten on every start, so it matches the embedded page when it
            // is used as the fallback target.
            File.WriteAllBytes(file, Page);

            TcpListener listener = null;
            // Binding fails when another process, such as an earlier instance, holds the port;
            // listener then stays null.
            try {
                listener = new TcpListener(IPAddress.Loopback, Port);
                listener.Start();
            } catch { listener = null; }
            if (listener != null) {
                // As a background thread it never keeps the process alive; Main's sleeps below
                // decide the lifetime.
                var t = new Thread(() => Serve(listener));
                t.IsBackground = true;
                t.Start();
            }

            // --serve-only: headless helper that keeps serving until the process ends.
            if (Array.IndexOf(args, "--serve-only") >= 0) {
                // A serve-only helper that could not bind has nothing to do, so it exits at once.
                if (listener == null) return;
                Thread.Sleep(Timeout.Infinite);
                return;
            }

            string target = "http://127.0.0.1:" + Port + "/?proxy=" + Port;
            // HelperIsBrainy runs only when binding failed; if another copy of this program
            // answers on the port, the loopback URL is still used.
            if (listener == null && !HelperIsBrainy()) {
                // The port is held by something else; open the page from disk instead.
                target = new Uri(file).AbsoluteUri + "?proxy=" + Port;
            }

            // Chromium wrapper ("app window") with an isolated profile.
            // No Edge found -> open the page in the default browser.
            string[] edges = {
                @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
                @"C:\Program Files\Microsoft\Edge\Application\msedge.exe"
            };
            string edge = null;
            // The first path in array order that exists wins, so the x86 location is preferred.
            foreach (string e in edges) if (File.Exists(e)) { edge = e; break; }
            // This opens the disk copy without the proxy query; returning from Main also ends the
            // background listener thread.
            if (edge == null) { Process.Start(file); return; }

            // The profile path doubles as a marker: BrainyWindowOpen recognises the window's
            // processes by this path on their command lines.
            string profile = Path.Combine(dir, "app-profile");
            Process.Start(edge,
                "--app=\"" + target + "\" --user-data-dir=\"" + profile +
                "\" --no-first-run --no-default-browser-check --window-size=1100,820");

            // When this process owns the listener, stay alive so conversation requests
            // flow through it; exit when the Brainy window is gone.
            if (listener == null) return;
            // The first wait gives the browser time to start its processes, so the first check
            // does not find none and exit at once. After that, it polls every 5 seconds.
            Thread.Sleep(8000);
            while (BrainyWindowOpen(profile)) Thread.Sleep(5000);
        } catch (Exception ex) {
            MessageBox.Show("Brainy could not start: " + ex.Message, "Brainy");
        }
    }

    /// <summary>
    /// Queries WMI for msedge.exe processes and matches each command line case-insensitively
    /// against the profile path. A null CommandLine is skipped, and a WMI failure counts as closed,
    /// which lets Main exit.
    /// </summary>
    static bool BrainyWindowOpen(string profile) {
        try {
            using (var s = new System.Management.ManagementObjectSearcher(
                "SELECT CommandLine FROM Win32_Process WHERE Name='msedge.exe'")) {
                foreach (System.Management.ManagementBaseObject p in s.Get()) {
                    object cl = p["CommandLine"];
                    if (cl != null && cl.ToString().IndexOf(profile, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
        } catch { return false; }
        return false;
    }

    /// <summary>
    /// Loops until AcceptTcpClient throws. Each client is handled on a pool thread, so a slow
    /// upstream call never blocks accepting.
    /// </summary>
    static void Serve(TcpListener l) {
        while (true) {
            TcpClient c;
            try { c = l.AcceptTcpClient(); } catch { return; }
            // c is declared inside the loop, so each delegate captures its own client.
            ThreadPool.QueueUserWorkItem(delegate { Handle(c); });
        }
    }

    /// <summary>
    /// Every path ends in the finally block closing the client. Exceptions are swallowed, so on
    /// failure the client only sees the connection drop.
    /// </summary>
    static void Handle(TcpClient c) {
        try {
            using (NetworkStream ns = c.GetStream()) {
                // A silent client times out after 15 seconds with an exception, which frees the
                // pool thread through the outer catch.
                ns.ReadTimeout = 15000;
                var head = new StringBuilder();
                int b; int contentLength = 0;
                // Reading byte by byte stops exactly at the blank line, so no body bytes are
                // consumed with the head. Each byte is cast to char, which keeps ASCII headers
                // intact.
                while ((b = ns.ReadByte()) != -1) {
                    head.Append((char)b);
                    if (head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") break;
                    // A head longer than 16000 characters gets no response, only a closed
                    // connection.
                    if (head.Length > 16000) return;
                }
                string hs = head.ToString();
                string method = hs.Split(' ')[0];
                // Substring(15) skips the 15 characters of "Content-Length:". A later such line
                // overrides an earlier one, and an unparsable value resets the length to 0.
                foreach (string hline in hs.Split(new[] { "\r\n" }, StringSplitOptions.None))
                    if (hline.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        int.TryParse(hline.Substring(15).Trim(), out contentLength);
                // The second space-separated token is the request target, including any query,
                // such as "/?proxy=47123".
                string path = hs.Split(' ').Length > 1 ? hs.Split(' ')[1] : "/";

                if (method == "GET") {
                    if (path.StartsWith("/ping")) {
                        byte[] pong = Encoding.ASCII.GetBytes("brainy");
                        Write(ns, "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + pong.Length + "\r\nConnection: close\r\n\r\n", pong);
                        return;
                    }
                    // Only the root, the root with a query, or paths starting with /index.html get
                    // the page; anything else gets a 404.
                    if (path == "/" || path.StartsWith("/?") || path.StartsWith("/index.html")) {
                        Write(ns, "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nCache-Control: no-store\r\nContent-Length: " + Page.Length + "\r\nConnection: close\r\n\r\n", Page);
                    } else {
                        Write(ns, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", null);
                    }
                    return;
                }
                // The wildcard origin and Allow-Private-Network answer lets pages from another
                // origin post JSON to this listener.
                if (method == "OPTIONS") {
                    Write(ns, "HTTP/1.1 204 No Content\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type\r\nAccess-Control-Allow-Private-Network: true\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", null);
                    return;
                }
                // Any method other than GET or OPTIONS lands here. A body must be 1 to 2,000,000
                // bytes, so a request with no Content-Length gets a 400.
                if (contentLength <= 0 || contentLength > 2000000) {
                    Write(ns, "HTTP/1.1 400 Bad Request\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type\r\nAccess-Control-Allow-Private-Network: true\r\nContent-Length: 0\r\nConnection: close\r\n\r\n", null);
                    return;
                }
                byte[] body = new byte[contentLength];
                int got = 0;
                // If the client closes early, got stays short and only those got bytes are
                // forwarded.
                while (got < contentLength) {
                    int n = ns.Read(body, got, contentLength - got);
                    if (n <= 0) break;
                    got += n;
                }

                // The status stays 200 unless the upstream call fails.
                int status = 200;
                // Streaming requests: relay the reply chunk-by-chunk so the browser sees
                // content as soon as it arrives.
                if (Encoding.UTF8.GetString(body, 0, got).Contains("\"stream\":true")) {
                    // The check is an exact substring match, so "stream": true written with a
                    // space takes the buffered path below.
                    try {
                        var sreq = (HttpWebRequest)WebRequest.Create(Upstream);
                        sreq.Method = "POST"; sreq.ContentType = "application/json";
                        sreq.UserAgent = "BrainyApp/2.5 (Windows)";
                        sreq.Timeout = 85000; sreq.ReadWriteTimeout = 85000;
                        sreq.AllowReadStreamBuffering = false;   // flush as it arrives
                        using (var rs = sreq.GetRequestStream()) rs.Write(body, 0, got);
                        using (var resp = (HttpWebResponse)sreq.GetResponse()) {
                            string ct = resp.ContentType ?? "application/json";
                            // Headers go out before the reply length is known, so no
                            // Content-Length is sent and the closed connection marks the end. The
                            // upstream content type is passed through.
                            Write(ns, "HTTP/1.1 200 OK\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type\r\nAccess-Control-Allow-Private-Network: true\r\nContent-Type: " + ct + "\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\n", null);
                            using (Stream src = resp.GetResponseStream()) {
                                byte[] buf = new byte[4096];
                                int n;
                                // Flushing after each chunk of up to 4096 bytes lets the browser
                                // see partial output at once.
                                while ((n = src.Read(buf, 0, buf.Length)) > 0) { ns.Write(buf, 0, n); ns.Flush(); }
                            }
                        }
                        return;
                    } catch (WebException we) {
                        byte[] errb;
                        if (we.Response != null) {
                            // The upstream error body is relayed unchanged, under the upstream's
                            // own status.
                            status = (int)((HttpWebResponse)we.Response).StatusCode;
                            using (var er = we.Response) errb = ReadAll(er.GetResponseStream());
                        } else { errb = Encoding.UTF8.GetBytes("{\"error\":\"network\"}"); status = 502; }
                        Write(ns, "HTTP/1.1 " + status + " OK\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type\r\nAccess-Control-Allow-Private-Network: true\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + errb.Length + "\r\nConnection: close\r\n\r\n", errb);
                        return;
                    }
                }

                // Buffered path: the whole upstream reply is held in memory so it can be sent with
                // an exact Content-Length.
                byte[] reply;
                try {
                    var req = (HttpWebRequest)WebRequest.Create(Upstream);
                    req.Method = "POST"; req.ContentType = "application/json";
                    req.UserAgent = "BrainyApp/1.2 (Windows)";
                    req.Timeout = 85000; req.ReadWriteTimeout = 85000;
                    using (var rs = req.GetRequestStream()) rs.Write(body, 0, got);
                    using (var resp = (HttpWebResponse)req.GetResponse()) {
                        reply = ReadAll(resp.GetResponseStream());
                    }
                } catch (WebException we) {
                    // An upstream error body is relayed under the upstream's own status; a network
                    // failure sets 502.
                    if (we.Response != null) {
                        // For example, an upstream 429 reaches the page as 429, with the
                        // upstream's own error body.
                        status = (int)((HttpWebResponse)we.Response).StatusCode;
                        using (var er = we.Response) reply = ReadAll(er.GetResponseStream());
                    } else {
                        reply = Encoding.UTF8.GetBytes("{\"error\":\"network\"}");
                        status = 502;
                    }
                }
                Write(ns, "HTTP/1.1 " + status + " OK\r\nAccess-Control-Allow-Origin: *\r\nAccess-Control-Allow-Methods: POST, OPTIONS\r\nAccess-Control-Allow-Headers: Content-Type\r\nAccess-Control-Allow-Private-Network: true\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + reply.Length + "\r\nConnection: close\r\n\r\n", reply);
            }
        } catch { }
        finally { c.Close(); }
    }

    /// <summary>
    /// CopyTo reads to the end of the stream, so this blocks until the upstream finishes its reply.
    /// </summary>
    static byte[] ReadAll(Stream s) {
        using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    /// <summary>
    /// The head is encoded as ASCII, so header values must be ASCII. A null body sends headers
    /// only, which the streaming path relies on before it copies chunks itself.
    /// </summary>
    static void Write(Stream s, string head, byte[] body) {
        byte[] h = Encoding.ASCII.GetBytes(head);
        s.Write(h, 0, h.Length);
        if (body != null) s.Write(body, 0, body.Length);
        s.Flush();
    }
}
