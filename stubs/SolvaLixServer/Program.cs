/* 替身：代替「易連」列印程式本身（不在這個 repo，負責驅動印表機）。
   只回應系統匣會呼叫的網址，狀態取自 --status 指的 JSON 檔，每次請求都重讀；不接任何印表機。 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace SolvaLix.Stub {
    static class Program {
        /* 用法：solvalix-stub.exe [--port <n>] [--status <file>] */
        static int Main(string[] args) {
            int port = 17890;
            string statusFile = "status.json";
            for (int i = 0; i + 1 < args.Length; i++) {
                if (args[i] == "--port") { int.TryParse(args[i + 1], out port); }
                if (args[i] == "--status") { statusFile = args[i + 1]; }
            }
            JavaScriptSerializer json = new JavaScriptSerializer();
            Dictionary<string, object> testPrint = null;   /* 測試列印之後取代檔案裡的 lastPrint */

            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            Console.WriteLine("易連替身：http://127.0.0.1:" + port + "/，狀態檔 " + statusFile);

            bool quit = false;
            while (!quit) {
                HttpListenerContext ctx = http.GetContext();
                string route = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath;
                Dictionary<string, object> status = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(statusFile, Encoding.UTF8));
                if (testPrint != null) { status["lastPrint"] = testPrint; }

                int code = 200;
                string type = "application/json; charset=utf-8";
                object reply = new Dictionary<string, object>();
                if (route == "GET /admin/status") {
                    reply = status;
                } else if (route == "POST /admin/test-last") {
                    object v;
                    Dictionary<string, object> last = status.TryGetValue("lastPrint", out v) ? v as Dictionary<string, object> : null;
                    if (last == null) {
                        code = 409;
                        reply = new Dictionary<string, object> { { "error", "還沒有列印紀錄，請先從網頁版印一次。" } };
                    } else {
                        object label;
                        last.TryGetValue("label", out label);
                        testPrint = new Dictionary<string, object> { { "at", DateTimeOffset.Now.ToString("o") }, { "label", label }, { "ok", true }, { "test", true } };
                        reply = new Dictionary<string, object> { { "printer", label } };
                        Console.WriteLine("測試列印：" + label);
                    }
                } else if (route == "POST /admin/quit") {
                    quit = true;
                    Console.WriteLine("結束");
                } else if (route == "GET /") {
                    type = "text/html; charset=utf-8";
                    reply = "<!DOCTYPE html><meta charset=\"utf-8\"><title>易連 設定</title><h1>易連 設定頁</h1><p>這是替身的設定頁。</p>";
                } else {
                    code = 404;
                    reply = new Dictionary<string, object> { { "error", "找不到 " + route } };
                }

                byte[] body = Encoding.UTF8.GetBytes(reply as string ?? json.Serialize(reply));
                ctx.Response.StatusCode = code;
                ctx.Response.ContentType = type;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            }
            http.Stop();
            return 0;
        }
    }
}
