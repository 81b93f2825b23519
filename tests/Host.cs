/*
 * Runs a scripted HTTP server on a free loopback port for the tray tests. The constructor picks
 * the port, starts the listener and a background thread running Serve; Set fills the reply table,
 * Serve records each request and answers from that table, and Saw checks the record. Dispose
 * closes the listener, which ends Serve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SolvaLix.Tests {
    /* 測試自己在 127.0.0.1 開的易連伺服器：只有 HTTP 那一層。Set 以「方法 路徑」對應「狀態碼 內文」，沒有的回 404。 */
    sealed class Host : IDisposable {
        readonly HttpListener http = new HttpListener();
        readonly List<string> seen = new List<string>();
        readonly Dictionary<string, string> answers = new Dictionary<string, string>();
        public readonly int Port;

        public Host() {
            // Port 0 lets the system choose a free port; the probe is then stopped so the listener
            // can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            http.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            http.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve() {
            while (true) {
                HttpListenerContext ctx;
                // Once Dispose closes the listener, GetContext throws and the thread ends.
                try { ctx = http.GetContext(); } catch { return; }
                string route = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath;
                string body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                string answer;
                lock (seen) {
                    // Recorded as method, path and body joined by spaces, such as "POST
                    // /admin/quit {}", the exact string Saw compares.
                    seen.Add(route + " " + body);
                    if (!answers.TryGetValue(route, out answer)) { answer = "404 "; }
                }
                // Splits at the first space: "200 {}" gives status 200 and body "{}", and "404 "
                // gives 404 with an empty body.
                int space = answer.IndexOf(' ');
                byte[] reply = Encoding.UTF8.GetBytes(answer.Substring(space + 1));
                ctx.Response.StatusCode = int.Parse(answer.Substring(0, space));
                ctx.Response.OutputStream.Write(reply, 0, reply.Length);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// One lock guards both collections, since Set runs on the test thread while Serve runs on
        /// its own.
        /// </summary>
        public void Set(string route, string answer) { lock (seen) { answers[route] = answer; } }
        public bool Saw(string request) { lock (seen) { return seen.Contains(request); } }
        public void Dispose() { http.Close(); }
    }
}
