/*
 * Runs a notification-area icon for a server on the loopback address. Main allows one instance per
 * port within a session, then runs TrayApp on the UI thread. TrayApp polls /admin/status every two
 * seconds on a pool thread and hands each parsed JSON dictionary back through a hidden control.
 * There, OnStatus sets the icon, the tooltip, the menu header, balloons for newly appeared
 * problems and the open StatusForm's text. Menu actions open the settings URL, post a test print,
 * show the status window or ask the server to quit. The tray ends when the watched parent process
 * exits or the user confirms quitting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace SolvaLix {
    /* 系統匣小圖示：每兩秒問一次伺服器，圖示會換、選單第一行會說伺服器給的狀態摘要。*/
    static class Program {
        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /* 用法：solvalix-tray.exe [--port <n>] [--parent <pid>]。
           單一實例以連接埠區分（同一台電腦裝兩份易連互不干擾）；在 Local 工作階段命名，各使用者各有一份。
           parent 是裝它的那個「易連」程式：一離開，系統匣就跟著結束，不然圖示是孤兒。 */
        [STAThread]
        static int Main(string[] args) {
            // Defaults apply when an option is absent; TryParse sets the field to 0 on a bad
            // value, so '--port abc' gives port 0 and '--parent abc' turns parent tracking off.
            int port = 17890;
            int parentPid = 0;
            // The i + 1 bound means a trailing flag with no value is ignored, and a repeated flag
            // overrides the earlier one.
            for (int i = 0; i + 1 < args.Length; i++) {
                if (args[i] == "--port") { int.TryParse(args[i + 1], out port); }
                if (args[i] == "--parent") { int.TryParse(args[i + 1], out parentPid); }
            }
            bool first;
            // The mutex is held for the whole of Application.Run; since the name embeds the port,
            // port 17890 and port 17891 get separate instances, and 'first' is false when another
            // process in the same session already owns that name.
            using (new Mutex(true, "Local\\SolvaLixTray-" + port, out first)) {
                if (!first) { return 0; }
                // DPI awareness is declared before any window or icon exists, so SmallIconSize and
                // fonts use real pixels; if the call fails the tray still runs.
                try { SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                TrayApp app = new TrayApp(port, parentPid);
                // The finally releases the notify icon, timer and cached icons even when Run
                // throws.
                try { Application.Run(app); } finally { app.Dispose(); }
            }
            return 0;
        }
    }

/* ============================================================================
   系統匣程式本體
   ============================================================================ */
    class TrayApp : ApplicationContext {
        /// <summary>
        /// A tick is skipped while the previous request is still outstanding, so polls can be
        /// further apart than this.
        /// </summary>
        const int PollMs = 2000;

        /* 連上過之後，連續這麼久都沒有回應，才說易連沒有回應 */
        static readonly TimeSpan NoResponseAfter = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Built from the port only, so every request in Request goes to the loopback address.
        /// </summary>
        readonly string baseUrl;

        readonly NotifyIcon icon;
        readonly ContextMenuStrip menu;
        readonly ToolStripMenuItem header;

        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr handle);

        /* Icon.FromHandle 配出來的圖示不受 GC 管，每個狀態只建一次才不會洩漏 */
        readonly Dictionary<string, Icon> icons = new Dictionary<string, Icon>();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly System.Windows.Forms.Timer timer;
        readonly Control ui;

        /// <summary>
        /// Null until the first good reply; OnStatus, SetState, OpenSettings and ShowStatus use
        /// null to tell start-up apart from a lost connection.
        /// </summary>
        Dictionary<string, object> status;
        /// <summary>
        /// Only compared once status is non-null, and by then it holds the time of the last good
        /// reply.
        /// </summary>
        DateTime lastOk = DateTime.Now;
        /// <summary>
        /// Read and written only on the UI thread; it is true from queueing a request until its
        /// result is applied.
        /// </summary>
        bool polling;
        bool exiting;
        /// <summary>
        /// While the confirmation box is open, another Quit call returns at once instead of
        /// stacking a second box.
        /// </summary>
        bool confirmingQuit;
        /// <summary>
        /// Empty at first, so the first SetState call always assigns an icon.
        /// </summary>
        string shownState = "";

        // 問題只在「新出現」時彈氣泡；同一個問題消失又出現，30 分鐘內不再打擾
        HashSet<string> activeProblems = new HashSet<string>();
        /// <summary>
        /// Records when each problem key last produced a balloon; entries are never removed, so
        /// there is one per distinct key ever seen.
        /// </summary>
        readonly Dictionary<string, DateTime> notifiedAt = new Dictionary<string, DateTime>();
        static readonly TimeSpan NotifyCooldown = TimeSpan.FromMinutes(30);

        StatusForm statusForm;
        Process parentProcess;   /* 一離開就跟著結束 */

        public TrayApp(int port, int parentPid) {
            baseUrl = "http://127.0.0.1:" + port;

            ui = new Control();
            ui.CreateControl();   /* 在選單執行緒建立控制代碼，計時器與背景輪詢的結果才能 Invoke 回來 */

            menu = new ContextMenuStrip();
            menu.Font = new Font("Microsoft JhengHei UI", 9f);
            header = new ToolStripMenuItem("易連 SolvaLix");
            header.Enabled = false;   /* 灰色標題列 */
            ToolStripMenuItem open = new ToolStripMenuItem("開啟設定頁", null, delegate { OpenSettings(); });
            open.Font = new Font(menu.Font, FontStyle.Bold);
            menu.Items.Add(header);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(open);   /* 粗體：雙按匣子圖示也是這個動作 */
            menu.Items.Add(new ToolStripMenuItem("測試列印", null, delegate { TestPrint(); }));
            menu.Items.Add(new ToolStripMenuItem("查看狀態", null, delegate { ShowStatus(); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("結束易連", null, delegate { Quit(); }));

            icon = new NotifyIcon();
            icon.ContextMenuStrip = menu;
            icon.DoubleClick += delegate { OpenSettings(); };
            // Gives the icon an image and tooltip before it becomes visible.
            SetState("starting", "易連 啟動中");
            icon.Visible = true;

            /* 綁在生出系統匣的那個易連身上，它一結束系統匣就跟著結束 */
            if (parentPid > 0) {
                try {
                    parentProcess = Process.GetProcessById(parentPid);
                    parentProcess.EnableRaisingEvents = true;
                    // Exited is raised off the UI thread, so the exit is marshalled through the
                    // hidden control and also waits until Application.Run is pumping messages.
                    parentProcess.Exited += delegate { ui.BeginInvoke(new MethodInvoker(ExitTray)); };
                    // If both this check and the Exited event queue ExitTray, the exiting flag
                    // makes the second call do nothing.
                    if (parentProcess.HasExited) { ui.BeginInvoke(new MethodInvoker(ExitTray)); }
                } catch (ArgumentException) {
                    // Only ArgumentException is caught; GetProcessById throws it when no process
                    // has that id.
                    ui.BeginInvoke(new MethodInvoker(ExitTray));   /* 父行程在啟動途中就退了 */
                }
            }

            timer = new System.Windows.Forms.Timer();
            timer.Interval = PollMs;
            timer.Tick += delegate { Poll(); };
            timer.Start();
            // Polls once right away so the first real state does not wait for the first tick.
            Poll();
        }

        /* 背景執行緒去問伺服器，結果回到選單執行緒套用 —— NotifyIcon 只能從建立它的執行緒動，這裡也不能等網路 */
        void Poll() {
            // With a 3000 ms timeout and a 2000 ms tick, this keeps a slow server at one
            // outstanding status request.
            if (polling || exiting) { return; }
            polling = true;
            ThreadPool.QueueUserWorkItem(delegate {
                Dictionary<string, object> s = null;
                // A timeout, a non-2xx reply and a body that is not JSON all leave s null, which
                // OnStatus treats as no answer.
                try { s = Request("GET", "/admin/status", 3000); } catch { }
                ui.BeginInvoke(new MethodInvoker(delegate {
                    // Cleared on the UI thread, where every other read and write of the flag
                    // happens.
                    polling = false;
                    OnStatus(s);
                }));
            });
        }

        void OnStatus(Dictionary<string, object> s) {
            if (exiting) { return; }

            // Example: after a good reply at 10:00:00, failures through 10:00:14 change nothing,
            // and the first failure at 10:00:15 or later switches to the problem state.
            if (s == null) {
                /* 還沒連上過就顯示「啟動中」；連上過之後斷線未滿 15 秒先不動，超過才說沒有回應 */
                if (status == null || DateTime.Now - lastOk < NoResponseAfter) {
                    if (status == null) { SetState("starting", "易連 啟動中"); }
                    return;
                }
                SetState("problem", "易連沒有回應");
                return;
            }
            // A good reply restarts the 15 second window and becomes the source for the menu, the
            // settings URL and the status page.
            lastOk = DateTime.Now;
            status = s;

            // A missing or unknown state string shows the grey icon, because SetState folds
            // anything other than ok and problem into starting.
            string state = Str(s, "state");
            string summary = Str(s, "summary");
            // Missing fields appear as empty text or 0 through Str and Num, and SetState trims the
            // result to the tooltip limit.
            string tip = "易連 " + Str(s, "version") + "・" + summary + "・已配對 " + Num(s, "pairedCount") + " 台裝置";
            SetState(state, tip);
            // Once status is set, SetState no longer writes the header, so it is set here.
            header.Text = "易連 " + Str(s, "version") + "\u3000" + summary;

            NotifyProblems(s);

            /* 狀態頁開著就跟著更新（每 2 秒那次，不另外打） */
            if (statusForm != null && !statusForm.IsDisposed) { statusForm.SetText(Describe(s)); }
        }

        /* 每輪夾帶「目前還有哪些問題」。只對「這一輪之前不在、這一輪才出現」的彈 —— 否則每 2 秒都跳，使用者會先把它關掉。 */
        void NotifyProblems(Dictionary<string, object> s) {
            // current becomes activeProblems, so a key counts as gone as soon as one poll omits
            // it.
            HashSet<string> current = new HashSet<string>();
            List<Dictionary<string, object>> fresh = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> p in List(s, "problems")) {
                string key = Str(p, "key");
                current.Add(key);

                DateTime last;
                // Example: a key first seen at 09:00 shows a balloon; gone at 09:10 and back at
                // 09:20 it stays silent (20 minutes is under 30); gone again and back at 09:40 it
                // shows a balloon again. A problem with no key shares the empty key.
                bool inCooldown = notifiedAt.TryGetValue(key, out last) && DateTime.Now - last < NotifyCooldown;
                if (!activeProblems.Contains(key) && !inCooldown) {
                    // The time is recorded only when a balloon is shown, so silent reappearances
                    // do not extend the cooldown.
                    notifiedAt[key] = DateTime.Now;
                    fresh.Add(p);
                }
            }
            activeProblems = current;

            if (fresh.Count == 0) { return; }
            // One new problem shows its own title and message; several share a count in the title
            // and list each as title and message on its own line.
            string title = fresh.Count == 1
                ? "易連：" + Str(fresh[0], "title")
                : "易連：發現 " + fresh.Count + " 個問題";
            StringBuilder body = new StringBuilder();
            foreach (Dictionary<string, object> p in fresh) {
                if (body.Length > 0) { body.Append("\n"); }
                body.Append(fresh.Count == 1 ? Str(p, "message") : Str(p, "title") + "：" + Str(p, "message"));
            }
            Balloon(title, body.ToString(), ToolTipIcon.Warning);
        }

        /// <summary>
        /// Any state other than ok and problem is shown as starting, and the icon is replaced only
        /// when the shown state changes; icons come from the StateIcon cache.
        /// </summary>
        void SetState(string state, string tip) {
            if (state != "ok" && state != "problem") { state = "starting"; }
            if (state != shownState) {
                icon.Icon = StateIcon(state);
                shownState = state;
            }
            // Example: a 70-character tip becomes its first 62 characters plus the ellipsis, 63 in
            // all.
            if (tip.Length > 63) { tip = tip.Substring(0, 62) + "…"; }   /* NotifyIcon.Text 上限 63 字元 */
            icon.Text = tip;
            // Before the first good reply, the grey menu header mirrors the tooltip; after that,
            // OnStatus sets it.
            if (status == null) { header.Text = tip; }
        }

        void OpenSettings() {
            // Prefers the settingsUrl the server reports, and falls back to the root of baseUrl
            // when there is no status or the field is empty.
            string url = status != null ? Str(status, "settingsUrl") : "";
            if (url == "") { url = baseUrl + "/"; }
            try { Process.Start(url); } catch (Exception ex) {
                MessageBox.Show("無法開啟瀏覽器：" + ex.Message, "易連", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // POST 會真的印 —— 這裡不重送第二次，送不送由伺服器決定
        void TestPrint() {
            // Runs off the UI thread with a 30 second limit, ten times the status timeout, and
            // handles the outcome back on the UI thread.
            ThreadPool.QueueUserWorkItem(delegate {
                string error = null;
                Dictionary<string, object> res = null;
                int code = 0;
                try { res = Request("POST", "/admin/test-last", 30000); }
                catch (ApiException aex) { error = aex.Message; code = aex.Status; }
                catch (Exception ex) { error = "易連沒有回應：" + ex.Message; }
                ui.BeginInvoke(new MethodInvoker(delegate {
                    if (error == null) {
                        // If the reply body was not JSON, res is null and Str gives an empty
                        // printer name.
                        Balloon("易連：測試列印已送出", "已送到" + Str(res, "printer") + "。", ToolTipIcon.Info);
                    } else if (code == 409) {
                        /* 伺服器說還不能測試：問要不要開設定頁 */
                        if (MessageBox.Show(error + "\n\n要開啟設定頁嗎？", "易連 測試列印", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes) {
                            OpenSettings();
                        }
                    } else {
                        Balloon("易連：測試列印失敗", error, ToolTipIcon.Error);
                    }
                    // Polls at once so the menu and status page show the outcome without waiting
                    // for the next tick.
                    Poll();
                }));
            });
        }

        // 只開一個狀態頁，已經開著就沿用，它會追著每 2 秒那次回應更新
        void ShowStatus() {
            if (statusForm == null || statusForm.IsDisposed) {
                // The window always uses the ok icon whatever the current state; its buttons call
                // back into OpenSettings and Poll.
                statusForm = new StatusForm(StateIcon("ok"), delegate { OpenSettings(); }, delegate { Poll(); });
            }
            // Before the first good reply there is nothing to describe, so a waiting message is
            // shown instead.
            statusForm.SetText(status != null ? Describe(status) : "易連啟動中，請稍候…");
            statusForm.Show();
            statusForm.Activate();   /* 從選單叫出來得搶到前景，不然會被藏在視窗後面 */
            Poll();   /* 開的瞬間多問一次，不等下一個 2 秒 */
        }

        void Quit() {
            /* 結束後網頁版就印不了：先問，預設按鈕是「否」 */
            if (confirmingQuit) { return; }
            confirmingQuit = true;
            DialogResult answer;
            try {
                answer = MessageBox.Show("結束後網頁版將無法列印。\n\n確定要結束易連嗎？", "結束易連", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            } finally { confirmingQuit = false; }
            if (answer != DialogResult.Yes) { return; }
            // Any failure of the shutdown request is ignored, and the tray exits either way.
            try { Request("POST", "/admin/quit", 3000); } catch { }
            ExitTray();
        }

        void ExitTray() {
            // Parent exit, the HasExited check and Quit can all reach this, and only the first
            // call does anything; exiting also makes Poll and OnStatus return early.
            if (exiting) { return; }
            exiting = true;
            if (timer != null) { timer.Stop(); }   /* 結束後不再輪詢 */
            icon.Visible = false;   /* 不先藏起來圖示會殘留 */
            if (statusForm != null && !statusForm.IsDisposed) { statusForm.Close(); }
            // Ends Application.Run in Main, whose finally then disposes this context.
            ExitThread();
        }

        /* 氣泡提示；沒有內文就用標題 */
        void Balloon(string title, string text, ToolTipIcon kind) {
            if (string.IsNullOrEmpty(text)) { text = title; }
            // 10000 ms is the requested display time for the balloon.
            icon.ShowBalloonTip(10000, title, text, kind);
        }

        /* ---------- 狀態頁的文字 ---------- */

        static string Describe(Dictionary<string, object> s) {
            // Builds the status page from the same payload the tray uses; every lookup goes
            // through Str, Num, Obj and List, so missing sections print as blanks, zero, a
            // not-enabled label or a placeholder instead of failing.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("易連 SolvaLix " + Str(s, "version"));
            sb.AppendLine("狀態：" + Str(s, "summary"));
            sb.AppendLine("電腦名稱：" + Str(s, "deviceName"));
            sb.AppendLine("已配對裝置：" + Num(s, "pairedCount") + " 台");

            Dictionary<string, object> lan = Obj(s, "lan");
            string lanStatus = lan != null ? Str(lan, "status") : "";
            // ready, working and error each get their own label, and error adds the server's
            // message; anything else, including a missing lan object, reads as not enabled.
            string lanText = lanStatus == "ready" ? "已啟用" : lanStatus == "working" ? "設定中" : lanStatus == "error" ? "異常：" + Str(lan, "message") : "未啟用";
            sb.AppendLine("iPad 連線：" + lanText);

            sb.AppendLine("啟動時間：" + Time(Str(s, "startedAt"), true));
            sb.AppendLine();
            sb.AppendLine("印表機（最近用過的）：");
            List<Dictionary<string, object>> printers = List(s, "printers");
            if (printers.Count == 0) {
                sb.AppendLine("\u3000尚無列印紀錄。從網頁版印過一次之後，這裡就會開始顯示印表機狀態。");
            }
            foreach (Dictionary<string, object> p in printers) {
                object reachable; p.TryGetValue("reachable", out reachable);
                // reachable must be a JSON boolean: true reads as normal, false as unreachable
                // with the message, and a missing value or any other type as still checking.
                string reachText = reachable is bool ? ((bool)reachable ? "正常" : "連不到（" + Str(p, "message") + "）") : "檢查中";
                // The check time is appended only when checkedAt is present, as a local time
                // without the date.
                string when = Str(p, "checkedAt") != "" ? "，" + Time(Str(p, "checkedAt"), false) + " 檢查" : "";
                sb.AppendLine("\u3000" + Str(p, "label") + "：" + reachText + when);
            }

            sb.AppendLine();
            Dictionary<string, object> last = Obj(s, "lastPrint");
            sb.Append("最近一次列印：");
            if (last == null) {
                sb.AppendLine("易連啟動後還沒有列印");
            } else {
                // ok and test count as true only when present and a real boolean, so a missing or
                // string value reads as a failed, non-test print.
                bool ok = last.ContainsKey("ok") && last["ok"] is bool && (bool)last["ok"];
                bool test = last.ContainsKey("test") && last["test"] is bool && (bool)last["test"];
                sb.AppendLine(Time(Str(last, "at"), true) + (test ? "（測試）" : ""));
                sb.AppendLine("\u3000" + Str(last, "label") + "：" + (ok ? "成功" : "失敗，" + Str(last, "message")));
            }

            /* 需要使用者動手處理的事 */
            List<Dictionary<string, object>> problems = List(s, "problems");
            if (problems.Count > 0) {
                sb.AppendLine();
                sb.AppendLine("需要處理：");
                foreach (Dictionary<string, object> p in problems) {
                    sb.AppendLine("\u3000" + Str(p, "title") + "：" + Str(p, "message"));
                }
            }

            // AppendLine's CRLF and bare LF inside server messages are first folded to LF and then
            // all turned into CRLF, which the multiline TextBox needs to break lines.
            return sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        /* 伺服器給 ISO 8601（帶時區），在這裡換成此機器的本地時間 */
        static string Time(string iso, bool withDate) {
            DateTime t;
            // Unparsable text is returned unchanged; with RoundtripKind, a trailing Z parses as
            // UTC and an explicit offset as local, so ToLocalTime gives local time in both cases.
            if (!DateTime.TryParse(iso, null, System.Globalization.DateTimeStyles.RoundtripKind, out t)) { return iso; }
            t = t.ToLocalTime();
            return withDate ? t.ToString("yyyy/MM/dd HH:mm:ss") : t.ToString("HH:mm:ss");
        }

        /* ---------- 系統匣圖示：內嵌的 LOGO，右下角狀態色點，色點外圍套一圈白 ---------- */
        Icon StateIcon(string state) {
            /* 每個狀態只畫一次 */
            Icon cached;
            // Each state is drawn once and kept until Dispose; SetState asks only for ok, problem
            // or starting, and StatusForm reuses the ok entry.
            if (icons.TryGetValue(state, out cached)) { return cached; }

            // Matches the system small icon, such as 16 by 16 at normal scaling or larger on
            // high-DPI screens.
            Size sz = SystemInformation.SmallIconSize;
            Image logo = LoadLogo(sz.Width);

            Color dotColor = state == "ok" ? Color.FromArgb(0x34, 0xC7, 0x59) : state == "problem" ? Color.FromArgb(0xD6, 0x45, 0x45) : Color.FromArgb(0x96, 0xA0, 0xAA);
            using (Bitmap bmp = new Bitmap(sz.Width, sz.Height, PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(logo, new Rectangle(0, 0, sz.Width, sz.Height));

                    /* 白底色點，往裡縮一圈讓白從點的外緣露出來 */
                    float d = sz.Width * 0.5f;
                    float ring = Math.Max(1f, sz.Width / 16f);
                    RectangleF badge = new RectangleF(sz.Width - d, sz.Height - d, d, d);
                    using (SolidBrush white = new SolidBrush(Color.White)) { g.FillEllipse(white, badge); }
                    RectangleF core = RectangleF.Inflate(badge, -ring, -ring);
                    using (SolidBrush fill = new SolidBrush(dotColor)) { g.FillEllipse(fill, core); }
                }

                IntPtr h = bmp.GetHicon();
                cached = (Icon)Icon.FromHandle(h).Clone();
                // The GetHicon handle is released right after cloning; only the clone is cached,
                // and Dispose frees it.
                DestroyIcon(h);
            }
            logo.Dispose();
            icons[state] = cached;
            return cached;
        }

        /* 內嵌的多解析度 ico，取最接近所需大小的那張（先找不小於所需的最小一張，沒有就取最大的）。
           png 壓縮的那幾張 Icon 類別讀不出來 —— 逐張自己讀。 */
        static Image LoadLogo(int want) {
            // Reads the whole embedded icon file and walks its header: the image count is at byte
            // 4, 16-byte directory entries start at byte 6, and a width byte of 0 means 256.
            byte[] data;
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("SolvaLix.ico")) {
                using (MemoryStream ms = new MemoryStream()) { st.CopyTo(ms); data = ms.ToArray(); }
            }
            int count = BitConverter.ToUInt16(data, 4);
            int best = -1;
            int bestRes = 0;
            for (int k = 0; k < count; k++) {
                int e = 6 + 16 * k;
                int res = data[e] != 0 ? data[e] : 256;
                // Example with 16, 32 and 48 entries: for want 24, 16 is taken first, 32 replaces
                // it as the smallest size at least 24, and 48 does not beat 32; for want 64, each
                // larger entry replaces the last, so 48 wins.
                if (best < 0 ||
                    res >= want && (bestRes < want || res < bestRes) ||
                    res < want && bestRes < want && res > bestRes) { best = k; bestRes = res; }
            }

            int bestEntry = 6 + 16 * best;
            // Entry bytes 8 and 12 hold the image's byte length and its offset within the file.
            int size = BitConverter.ToInt32(data, bestEntry + 8);
            int offset = BitConverter.ToInt32(data, bestEntry + 12);
            // These are the PNG signature bytes; such an image is decoded directly and copied into
            // a new Bitmap so the stream can be closed.
            if (data[offset] == 0x89 && data[offset + 1] == 0x50 && data[offset + 2] == 0x4E && data[offset + 3] == 0x47) {
                using (MemoryStream ms = new MemoryStream(data, offset, size))
                using (Image img = Image.FromStream(ms)) { return new Bitmap(img); }
            }

            /* 不是 png：整個 ico 交給 Icon 類別挑大小 */
            using (MemoryStream ms = new MemoryStream(data))
            using (Icon ico = new Icon(ms, want, want)) { return ico.ToBitmap(); }
        }

        /* ---------- 與易連伺服器通訊 ---------- */

        class ApiException : Exception { public readonly int Status; public ApiException(int status, string message) : base(message) { Status = status; } }
        /// <summary>
        /// Sends one request with no proxy and one limit for both connecting and reading, and a
        /// POST carries an empty JSON object as its body. A 2xx reply returns the parsed body, or
        /// null when the body is not JSON. A non-2xx reply becomes an ApiException, and a failure
        /// with no response rethrows the WebException.
        /// </summary>
        Dictionary<string, object> Request(string method, string path, int timeoutMs) {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(baseUrl + path);
            req.Method = method;
            // Without this, a configured system proxy could intercept requests meant for the
            // loopback address.
            req.Proxy = null;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            if (method == "POST") {
                byte[] body = Encoding.UTF8.GetBytes("{}");
                req.ContentType = "application/json";
                req.ContentLength = body.Length;
                using (Stream s = req.GetRequestStream()) { s.Write(body, 0, body.Length); }
            }
            try {
                using (HttpWebResponse res = (HttpWebResponse)req.GetResponse()) { return Parse(res); }
            } catch (WebException wex) {
                /* 伺服器有回應但狀態碼不是 2xx（例如 /admin/test-last 的 409），還是要把錯誤訊息撈出來 */
                HttpWebResponse res = wex.Response as HttpWebResponse;
                if (res == null) { throw; }
                using (res) {
                    Dictionary<string, object> body = Parse(res);
                    // Example: a 409 whose JSON has an error field throws ApiException(409, that
                    // text); a 500 with no JSON body throws with a message built from the number
                    // 500.
                    string msg = body != null && body.ContainsKey("error") ? Convert.ToString(body["error"]) : "錯誤 " + (int)res.StatusCode;
                    throw new ApiException((int)res.StatusCode, msg);
                }
            }
        }

        Dictionary<string, object> Parse(HttpWebResponse res) {
            using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8)) {
                string text = sr.ReadToEnd();
                // A body that is not a JSON object, such as a top-level array, returns null
                // instead of throwing.
                try { return json.Deserialize<Dictionary<string, object>>(text); } catch { return null; }
            }
        }

        /// <summary>
        /// A null dictionary, a missing key and a null value all read as empty text, so callers can
        /// chain lookups without checks.
        /// </summary>
        static string Str(Dictionary<string, object> d, string key) {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) { return ""; }
            return Convert.ToString(v);
        }
        /// <summary>
        /// Convert.ToInt32 rounds fractional numbers to even (2.5 becomes 2, 3.5 becomes 4) and
        /// accepts numeric strings; anything it rejects becomes 0.
        /// </summary>
        static int Num(Dictionary<string, object> d, string key) {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) { return 0; }
            try { return Convert.ToInt32(v); } catch { return 0; }   /* 不是數字就當 0，不讓字串炸掉這個匣子 */
        }
        static Dictionary<string, object> Obj(Dictionary<string, object> d, string key) {
            object v;
            // Null when the key is absent or its value is not a JSON object.
            return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
        }
        static List<Dictionary<string, object>> List(Dictionary<string, object> d, string key) {
            List<Dictionary<string, object>> r = new List<Dictionary<string, object>>();
            object v;
            // Strings are enumerable too, so they are excluded explicitly; from a JSON array, only
            // its object elements are kept.
            if (d == null || !d.TryGetValue(key, out v) || !(v is System.Collections.IEnumerable) || v is string) { return r; }
            foreach (object o in (System.Collections.IEnumerable)v) {
                Dictionary<string, object> m = o as Dictionary<string, object>;
                if (m != null) { r.Add(m); }
            }
            return r;
        }

        /// <summary>
        /// Hides the icon before disposing it so it does not linger in the notification area, then
        /// frees every cached Icon, the parent process handle and the hidden control.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                icon.Visible = false;
                icon.Dispose();
                menu.Dispose();
                if (timer != null) { timer.Dispose(); }
                foreach (Icon c in icons.Values) { c.Dispose(); }
                if (parentProcess != null) { parentProcess.Dispose(); }
                ui.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /* 「查看狀態」開的視窗：純文字，跟著每 2 秒那次輪詢更新，放在螢幕中央。 */
    class StatusForm : Form {
        readonly TextBox box;

        /// <summary>
        /// Lays out a read-only text pane with a padded, window-coloured border above a bottom row
        /// of buttons; the two delegates are the tray's settings and refresh actions.
        /// </summary>
        public StatusForm(Icon formIcon, Action openSettings, Action refresh) {
            Text = "易連 SolvaLix 狀態";
            Icon = formIcon;
            /* 跟系統匣選單同一個字型家族 */
            Font = new Font("Microsoft JhengHei UI", 10f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(640, 460);
            MinimumSize = new Size(420, 300);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            MaximizeBox = false;

            box = new TextBox();
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.WordWrap = true;
            box.Dock = DockStyle.Fill;
            box.BorderStyle = BorderStyle.None;
            box.BackColor = SystemColors.Window;
            box.TabStop = false;

            Panel content = new Panel();
            content.Dock = DockStyle.Fill;
            content.Padding = new Padding(14);
            content.BackColor = SystemColors.Window;
            content.Controls.Add(box);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            // Right-to-left flow puts the first added button, close, at the far right, with
            // settings and refresh to its left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.AutoSize = true;
            buttons.Padding = new Padding(8);

            Button close = new Button(); close.Text = "關閉"; close.AutoSize = true;
            close.Click += delegate { Close(); };
            Button open = new Button(); open.Text = "開啟設定頁"; open.AutoSize = true;
            open.Click += delegate { openSettings(); };
            Button again = new Button(); again.Text = "重新整理"; again.AutoSize = true;
            again.Click += delegate { refresh(); };
            buttons.Controls.Add(close); buttons.Controls.Add(open); buttons.Controls.Add(again);

            // Esc and Enter both close the window, and focus starts on close because the text box
            // has no tab stop.
            CancelButton = close;
            AcceptButton = close;
            Shown += delegate { close.Focus(); };

            // Docking handles the last added control first, so the button row claims the bottom
            // edge and the text pane fills the rest.
            Controls.Add(content); Controls.Add(buttons);
        }

        public void SetText(string text) {
            // Skips identical text so the two-second refresh does not reset the scroll position
            // and caret while someone is reading.
            if (box.Text == text) { return; }
            box.Text = text;
            box.SelectionStart = 0;
            box.SelectionLength = 0;   /* 游標移回開頭，不選取文字 */
        }
    }
}
