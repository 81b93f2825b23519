/*
 * Drives TrayApp through reflection on its private fields and methods, each test against its own
 * Host, whose replies the test scripts before each step. Get and Call reach the private members;
 * Until pumps the Windows Forms message queue so the app's asynchronous results and timers get
 * processed on this thread; Round forces one fresh poll and waits until it is applied. Answering
 * uses a UI timer to click through modal dialogs that would otherwise block the test. Parallel
 * runs are turned off because BalloonShows and Answering look at every open form of the process,
 * so concurrent tests would see each other's windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolvaLix.Tests {
    /* 每個測試都照 Main 的做法建一個 TrayApp，對著測試自己開的伺服器，抽訊息迴圈直到結果出現 */
    public class TrayTests {
        /// <summary>
        /// Static and instance non-public members in one set, so the same lookup reaches private
        /// fields and static helpers such as Describe and LoadLogo, which are invoked with a null
        /// target.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        static readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>
        /// The field is looked up on the object's runtime type, so this also reads controls of
        /// other types, such as the status form's box.
        /// </summary>
        static object Get(object o, string name) { return o.GetType().GetField(name, Private).GetValue(o); }
        static object Call(object o, string name, params object[] args) {
            // The method is always looked up on TrayApp, whatever o is; unwrapping
            // TargetInvocationException lets an exception thrown inside the method reach the test
            // as itself.
            try { return typeof(TrayApp).GetMethod(name, Private).Invoke(o, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }
        /// <summary>
        /// Round-tripping through the serializer turns an anonymous object, nested objects
        /// included, into the Dictionary&lt;string, object&gt; shape that deserialized JSON has.
        /// </summary>
        static Dictionary<string, object> Dict(object o) { return json.Deserialize<Dictionary<string, object>>(json.Serialize(o)); }

        static void Until(Func<bool> done) {
            // Ten-second deadline: a condition that never comes true fails the test with "timed
            // out" instead of hanging it.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (!done()) {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
        /* 等手上那次輪詢回來，再問一輪並等它套用 */
        static void Round(TrayApp app) {
            Until(() => !(bool)Get(app, "polling"));
            // Poll is invoked directly instead of waiting for its interval; the first wait keeps
            // this from overlapping an in-flight poll that would still carry the previous reply.
            Call(app, "Poll");
            Until(() => !(bool)Get(app, "polling"));
        }
        static string Tip(TrayApp app) { return ((NotifyIcon)Get(app, "icon")).Text; }
        static string Header(TrayApp app) { return ((ToolStripItem)Get(app, "header")).Text; }
        static ToolStripItem Item(TrayApp app, string text) {
            return ((ContextMenuStrip)Get(app, "menu")).Items.Cast<ToolStripItem>().First(i => i.Text == text);
        }
        /* Mono 的氣泡提示是一個視窗，內文就是它的 Text */
        static bool BalloonShows(string text) { return Application.OpenForms.Cast<Form>().Any(f => f.Text == text); }
        /* 對話框一出現就替使用者按 answer；回傳出現過的對話框標題 */
        static List<string> Answering(DialogResult answer, Action<List<string>> act) {
            List<string> asked = new List<string>();
            using (System.Windows.Forms.Timer t = new System.Windows.Forms.Timer()) {
                t.Interval = 50;
                // Ticks run on the UI thread every 50 ms, including while a modal dialog runs its
                // own loop; setting DialogResult on a modal form ends its ShowDialog.
                t.Tick += delegate {
                    // ToList copies the forms first, because answering a dialog closes it and
                    // changes OpenForms during the loop.
                    foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) { asked.Add(f.Text); f.DialogResult = answer; }
                };
                t.Start();
                // act receives the list, so it can wait inside it until a dialog has appeared; the
                // timer is disposed once act returns, and later dialogs go unanswered.
                act(asked);
            }
            return asked;
        }

        [Fact]
        public void StartsInStartingStateWhenNoServerAnswers() {
            // Port 1 has no server, so no poll can succeed and the starting text stays in both the
            // tip and the menu header.
            using (TrayApp app = new TrayApp(1, 0)) {
                Application.DoEvents();
                Assert.Equal("易連 啟動中", Tip(app));
                Assert.Equal("易連 啟動中", Header(app));
            }
        }

        [Fact]
        public void PollShowsTheServersStatusAndNoResponseOnlyAfter15Seconds() {
            using (Host host = new Host())
            using (TrayApp app = new TrayApp(host.Port, 0)) {
                host.Set("GET /admin/status", "200 " + json.Serialize(new { state = "ok", summary = "一切正常", version = "2.4.1", pairedCount = 3 }));
                Round(app);
                Assert.Equal("易連 2.4.1・一切正常・已配對 3 台裝置", Tip(app));
                Assert.Equal("ok", Get(app, "shownState"));
                // The header joins version and summary with an ideographic space, while the tip
                // above also adds the paired count, separated by middle dots.
                Assert.Equal("易連 2.4.1\u3000一切正常", Header(app));

                host.Set("GET /admin/status", "200 " + json.Serialize(new { state = "problem", summary = new string('長', 70) }));
                Round(app);
                // A 70-character summary is cut to a 63-character tip whose last character is an
                // ellipsis.
                Assert.Equal(63, Tip(app).Length);
                Assert.EndsWith("長…", Tip(app));
                Assert.Equal("problem", Get(app, "shownState"));

                host.Set("GET /admin/status", "500 ");
                Round(app);
                // A failed poll keeps the last good tip as long as the last success is recent.
                Assert.EndsWith("長…", Tip(app));
                // Backdating lastOk by 16 seconds puts it past the 15-second limit, so the next
                // failed poll switches to no response.
                typeof(TrayApp).GetField("lastOk", Private).SetValue(app, DateTime.Now.AddSeconds(-16));
                Round(app);
                Assert.Equal("易連沒有回應", Tip(app));
            }
        }

        [Fact]
        public void BalloonsOnlyForProblemsNewThisRoundAndNotAgainWithin30Minutes() {
            object a = new { key = "a", title = "印表機連不到", message = "廚房標籤機沒有回應" };
            object b = new { key = "b", title = "尚未配對", message = "請用 iPad 掃描 QR 碼" };
            using (Host host = new Host())
            using (TrayApp app = new TrayApp(host.Port, 0)) {
                int shown = 0;
                ((NotifyIcon)Get(app, "icon")).BalloonTipShown += delegate { shown++; };
                // Each call sets the problem list served by the next poll and runs a full Round,
                // so one call equals one poll.
                Action<object[]> problems = p => { host.Set("GET /admin/status", "200 " + json.Serialize(new { state = "problem", problems = p })); Round(app); };

                problems(new[] { a });
                Assert.Equal(1, shown);
                Assert.True(BalloonShows("廚房標籤機沒有回應"));
                problems(new[] { a });
                problems(new object[0]);
                // Trace: a is new in the first round (1 balloon), unchanged in the second, gone in
                // the third, back in the fourth but notified under 30 minutes ago, so the count
                // stays 1.
                problems(new[] { a });   /* 消失又出現，還在 30 分鐘內 */
                Assert.Equal(1, shown);

                // b is new and never notified, so a balloon appears showing only b's message while
                // a stays silent.
                problems(new[] { a, b });
                Assert.Equal(2, shown);
                Assert.True(BalloonShows("請用 iPad 掃描 QR 碼"));

                problems(new object[0]);
                Dictionary<string, DateTime> notifiedAt = (Dictionary<string, DateTime>)Get(app, "notifiedAt");
                // Moving every notification time back 31 minutes makes both keys eligible again;
                // one balloon then lists both as title and message lines joined by a newline.
                foreach (string key in notifiedAt.Keys.ToList()) { notifiedAt[key] = DateTime.Now.AddMinutes(-31); }
                problems(new[] { a, b });
                Assert.Equal(3, shown);
                Assert.True(BalloonShows("印表機連不到：廚房標籤機沒有回應\n尚未配對：請用 iPad 掃描 QR 碼"));
            }
        }

        [Fact]
        public void TestPrintPostsAndReportsThePrinterOrTheServersError() {
            using (Host host = new Host())
            using (TrayApp app = new TrayApp(host.Port, 0)) {
                host.Set("POST /admin/test-last", "200 " + json.Serialize(new { printer = "櫃台出單機" }));
                Item(app, "測試列印").PerformClick();
                Until(() => BalloonShows("已送到櫃台出單機。"));
                // The click sends a POST with an empty JSON object as its body, and the printer
                // name from the 200 reply fills the success message.
                Assert.True(host.Saw("POST /admin/test-last {}"));

                host.Set("POST /admin/test-last", "500 " + json.Serialize(new { error = "紙匣沒紙" }));
                Item(app, "測試列印").PerformClick();
                // On a failing status the reply's error text is shown; with no body, as for 503,
                // the status code itself is shown.
                Until(() => BalloonShows("紙匣沒紙"));
                host.Set("POST /admin/test-last", "503 ");
                Item(app, "測試列印").PerformClick();
                Until(() => BalloonShows("錯誤 503"));

                /* 409：伺服器說還不能測試，問要不要開設定頁 */
                host.Set("POST /admin/test-last", "409 " + json.Serialize(new { error = "請先從網頁版印一次" }));
                // The dialog may open only after the request returns, so the action waits until
                // the timer has seen it; No is answered, so only the title is checked.
                List<string> asked = Answering(DialogResult.No, seen => { Item(app, "測試列印").PerformClick(); Until(() => seen.Count > 0); });
                Assert.Equal(new[] { "易連 測試列印" }, asked);
            }
        }

        [Fact]
        public void StatusWindowDescribesTheStatusAndFollowsEachPoll() {
            object full = new {
                version = "2.4.1", summary = "有 1 台印表機連不到", deviceName = "櫃台電腦", pairedCount = 3,
                lan = new { status = "ready" }, startedAt = "2026-12-13T08:30:00+08:00",
                printers = new object[] {
                    new { label = "櫃台出單機", reachable = true, checkedAt = "2026-12-13T09:15:02+08:00" },
                    new { label = "廚房標籤機", reachable = false, message = "連線逾時" },
                    new { label = "吧台" } },
                lastPrint = new { at = "2026-12-13T09:12:40+08:00", label = "櫃台出單機", ok = false, test = true, message = "缺紙" },
                problems = new[] { new { key = "a", title = "印表機連不到", message = "廚房標籤機沒有回應" } } };
            // Converts a timestamp with an offset to local clock text, so the expected lines match
            // whatever time zone the test machine uses.
            Func<string, string, string> local = (iso, format) => DateTimeOffset.Parse(iso).LocalDateTime.ToString(format);
            using (Host host = new Host())
            using (TrayApp app = new TrayApp(host.Port, 0)) {
                host.Set("GET /admin/status", "200 " + json.Serialize(full));
                Round(app);
                Item(app, "查看狀態").PerformClick();
                Form form = (Form)Get(app, "statusForm");
                try {
                    string text = ((TextBox)Get(form, "box")).Text;
                    Assert.Contains("電腦名稱：櫃台電腦\r\n已配對裝置：3 台\r\niPad 連線：已啟用\r\n", text);
                    Assert.Contains("\u3000櫃台出單機：正常，" + local("2026-12-13T09:15:02+08:00", "HH:mm:ss") + " 檢查\r\n", text);
                    // A printer whose reachable flag is false shows its message in brackets; one
                    // with no reachable flag at all is shown as still being checked.
                    Assert.Contains("\u3000廚房標籤機：連不到（連線逾時）\r\n\u3000吧台：檢查中\r\n", text);
                    // The test flag adds a bracketed marker after the time, and ok false turns the
                    // printer line into a failure carrying the message.
                    Assert.Contains("最近一次列印：" + local("2026-12-13T09:12:40+08:00", "yyyy/MM/dd HH:mm:ss") + "（測試）\r\n\u3000櫃台出單機：失敗，缺紙\r\n", text);
                    Assert.Contains("需要處理：\r\n\u3000印表機連不到：廚房標籤機沒有回應", text);

                    host.Set("GET /admin/status", "200 " + json.Serialize(new { lan = new { status = "working" } }));
                    // The reply now holds only lan, and the open window must show the new lan
                    // state after this poll.
                    Round(app);
                    Assert.Contains("iPad 連線：設定中", ((TextBox)Get(form, "box")).Text);
                } finally { form.Close(); }
            }
            // Describe is static and called with a dictionary directly: an error lan status is
            // shown together with its message.
            Assert.Contains("iPad 連線：異常：憑證過期", (string)Call(null, "Describe", Dict(new { lan = new { status = "error", message = "憑證過期" } })));
            // An empty status still produces the lan, printer and last-print lines, each with its
            // fallback wording.
            string empty = (string)Call(null, "Describe", Dict(new { }));
            Assert.Contains("iPad 連線：未啟用", empty);
            Assert.Contains("尚無列印紀錄", empty);
            Assert.Contains("最近一次列印：易連啟動後還沒有列印", empty);
        }

        [Fact]
        public void QuitAsksFirstThenTellsTheServerAndEnds() {
            using (Host host = new Host())
            using (TrayApp app = new TrayApp(host.Port, 0)) {
                host.Set("POST /admin/quit", "200 {}");
                Assert.Equal(new[] { "結束易連" }, Answering(DialogResult.No, seen => Item(app, "結束易連").PerformClick()));
                // Answering No sends nothing to the server and leaves exiting false.
                Assert.False(host.Saw("POST /admin/quit {}"));
                Assert.False((bool)Get(app, "exiting"));

                Answering(DialogResult.Yes, seen => Item(app, "結束易連").PerformClick());
                Assert.True(host.Saw("POST /admin/quit {}"));
                Assert.True((bool)Get(app, "exiting"));
            }
        }

        [Fact]
        public void TrayEndsWhenItsParentExits() {
            // A short-lived sleep process stands in as the parent whose id TrayApp watches.
            using (Process parent = Process.Start("sleep", "1"))
            using (TrayApp app = new TrayApp(1, parent.Id))
            using (System.Windows.Forms.Timer guard = new System.Windows.Forms.Timer()) {
                bool late = false;
                guard.Interval = 15000;
                // If the app has not ended its own loop within 15 seconds, the guard ends it and
                // sets late, so the test fails instead of hanging.
                guard.Tick += delegate { late = true; app.ExitThread(); };
                guard.Start();
                Application.Run(app);
                Assert.False(late);
            }
        }

        [Fact]
        public void LogoReadsThePngImageOnlyWhenItIsTheBestSize() {
            /* 20 選到 32 那張（不是 png）：整個 ico 交給 Icon 類別，它自己在 16、32、48 裡挑 */
            using (Image img = (Image)Call(null, "LoadLogo", 20)) { Assert.InRange(img.Width, 16, 48); }
            /* 沒有不小於 300 的，取最大的 256，png 壓縮，逐張自己讀 */
            using (Image img = (Image)Call(null, "LoadLogo", 300)) { Assert.Equal(256, img.Width); }
        }
    }
}
