/*
 * Runs the tray application: a one-second timer polls the glucose service every 30 seconds, keeps
 * the latest JSON reply as a dictionary, and repaints a coloured badge on every monitor and a
 * numeric tray icon from it. Each accepted reply is compared with the previous status and trend to
 * decide on balloon alerts, throttled per alert kind. Clicking a badge opens a chart popup that
 * loads history for its hour range and reloads every minute while open. Badge positions, lock
 * state, the alert switch and the session token live in the shared Config object, which handlers
 * save after each change; the static Login takes that Config and the HttpClient as arguments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MelteZa
{
    /// <summary>Плашки на каждом мониторе + иконка в трее. Данные — с сервера.</summary>
    internal class App : ApplicationContext
    {
        /// <summary>
        /// Per-user Run key; autostart is a value named RunName here holding the quoted executable
        /// path.
        /// </summary>
        private const string RunKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string RunName = "MelteZa";

        /// <summary>
        /// Loaded once; every handler that changes it calls Save right away.
        /// </summary>
        private readonly Config cfg = Config.Load();
        /// <summary>
        /// Shared by Fetch, Logout, LoadHistory and Login; when the 15-second timeout expires the
        /// request fails with TaskCanceledException, which the callers report as no answer from the
        /// server.
        /// </summary>
        private readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        private readonly List<Overlay> overlays = new List<Overlay>();
        /// <summary>
        /// Shared by all badges; Fit measures the label text with it, so the badge size follows
        /// this font.
        /// </summary>
        private readonly Font font = new Font("Segoe UI Semibold", 10.5f);
        private readonly ToolTip tooltip = new ToolTip();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly ToolStripMenuItem autoItem = new ToolStripMenuItem("Запускать вместе с Windows");
        private readonly ToolStripMenuItem lockItem = new ToolStripMenuItem("Закрепить плашки");
        private readonly ToolStripMenuItem accountItem = new ToolStripMenuItem("Войти…");
        private readonly ToolStripMenuItem notifyItem = new ToolStripMenuItem("Уведомления на ПК");
        /// <summary>
        /// Last send time per alert key ("low", "fall", "rise"), read and written only by Due.
        /// </summary>
        private readonly Dictionary<string, DateTime> lastNotified = new Dictionary<string, DateTime>();
        /// <summary>
        /// Status and trend of the previously accepted reply; CheckAlerts compares against them so
        /// alerts fire on changes rather than on every poll.
        /// </summary>
        private string prevStatus;
        private string prevTrend;
        private ChartPopup chart;
        /// <summary>
        /// Badge the open chart belongs to; ToggleChart uses it with chartClosedAt to swallow the
        /// click that just closed the chart, and dragging that badge moves the chart along.
        /// </summary>
        private Overlay chartOwner;
        private bool chartLoading;
        private DateTime chartClosedAt = DateTime.MinValue;
        /// <summary>
        /// Time the open chart's last history load ended, failed or not; OnTick reloads the chart
        /// 60 seconds after it, so a failed load is retried a minute later as its message says.
        /// </summary>
        private DateTime chartLoadedAt = DateTime.MinValue;
        /// <summary>
        /// Fires on the UI thread every second; OnTick derives slower jobs from the tick counter.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 1000 };

        private static Color Hex(string h)
        {
            return ColorTranslator.FromHtml(h);
        }

        /// <summary>
        /// Status text from the server mapped to (background, foreground); ViewState falls back to
        /// the "нет данных" pair for any status not listed here.
        /// </summary>
        private static readonly Dictionary<string, (Color, Color)> Colors =
            new Dictionary<string, (Color, Color)>
            {
                { "норма", (Hex("#1E293B"), Hex("#4ADE80")) },
                { "высокий", (Hex("#92400E"), Color.White) },
                { "очень высокий", (Hex("#B45309"), Color.White) },
                { "низкий", (Hex("#B91C1C"), Color.White) },
                { "срочно низкий", (Hex("#7F1D1D"), Color.White) },
                { "нет данных", (Hex("#374151"), Hex("#D1D5DB")) },
            };

        /// <summary>
        /// Unmanaged handle behind the current tray icon, kept so it can be destroyed when the next
        /// icon replaces it.
        /// </summary>
        private IntPtr trayIconHandle = IntPtr.Zero;
        /// <summary>
        /// Null means there is nothing to show; Fetch replaces it only with a reply whose ts is not
        /// older.
        /// </summary>
        private Dictionary<string, object> data;   // последний ответ сервера
        /// <summary>
        /// Shown in the tray tooltip while data is null; starts as a connecting message until the
        /// first Fetch finishes.
        /// </summary>
        private string lastError = "подключение…";
        /// <summary>
        /// Stops overlapping requests when the timer and a menu item both call Fetch.
        /// </summary>
        private bool fetching;
        /// <summary>
        /// lastOk drives the grey stale colouring in ViewState; lastTry drives the 30-second poll,
        /// and setting it to MinValue makes the next tick poll at once.
        /// </summary>
        private DateTime lastOk = DateTime.MinValue;
        private DateTime lastTry = DateTime.MinValue;
        /// <summary>
        /// Last screen layout seen; OnTick rebuilds the badges when it changes.
        /// </summary>
        private string screensSig;
        private int tick;

        public App(bool firstRun)
        {
            // OR-ing keeps the protocols already enabled and adds TLS 1.2 for the HTTPS calls made
            // through http.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            notifyItem.Click += delegate
            {
                cfg.Notify = !cfg.Notify;
                cfg.Save();
            };
            menu.Items.Add(notifyItem);
            // Goes through Notify without force, so with alerts switched off the test shows
            // nothing.
            menu.Items.Add("Проверить уведомление", null, delegate
            {
                Notify("Сахар — проверка", "Так будут выглядеть уведомления. " + Field("phrase"),
                    ToolTipIcon.Info);
            });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Обновить сейчас", null, delegate { Fetch(); });
            menu.Items.Add("Открыть личный кабинет", null, delegate { OpenAccountPage(); });
            menu.Items.Add("Показать график", null, delegate
            {
                // The chart from the menu anchors to the primary screen's badge, or the first
                // badge if none is primary.
                if (overlays.Count > 0)
                    ToggleChart(overlays.FirstOrDefault(o => o.Screen.Primary) ?? overlays[0]);
            });
            lockItem.Click += delegate
            {
                cfg.Locked = !cfg.Locked;
                cfg.Save();
                ApplyLock();
            };
            menu.Items.Add(lockItem);
            menu.Items.Add("Вернуть плашки к часам", null, delegate
            {
                // With no saved positions Fit falls back to DefaultLocation, putting each badge
                // back on the taskbar.
                cfg.Positions.Clear();
                cfg.Save();
                foreach (Overlay o in overlays) Fit(o);
            });
            autoItem.Click += delegate
            {
                // Reads the registry again after writing so the check mark shows the real state.
                SetAutostart(!IsAutostart());
                autoItem.Checked = IsAutostart();
            };
            menu.Items.Add(autoItem);
            accountItem.Click += delegate
            {
                // With no token this opens the modal login dialog, which returns only on success
                // or cancel; with a token it logs out and returns, because Logout refetches
                // itself.
                if (cfg.Token == "") { Login(cfg, http); }
                else { Logout(); return; }
                // Resetting lastTry marks the poll as due, and Fetch shows the new session's data
                // at once.
                lastTry = DateTime.MinValue;
                Fetch();
            };
            menu.Items.Add(accountItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Выход", null, delegate { ExitThread(); });
            // Check marks and the account caption are refreshed on every opening, since the token
            // can be cleared by Fetch on a 401 and autostart can change in the registry.
            menu.Opening += delegate
            {
                autoItem.Checked = IsAutostart();
                lockItem.Checked = cfg.Locked;
                notifyItem.Checked = cfg.Notify;
                accountItem.Text = cfg.Token == "" ? "Войти…" : "Выйти (" + cfg.Email + ")";
            };
            tray.ContextMenuStrip = menu;
            tray.Visible = true;
            tray.DoubleClick += delegate { OpenAccountPage(); };
            tray.BalloonTipClicked += delegate
            {
                // Opens the chart only when none is open, because ToggleChart would otherwise
                // close an open chart when an alert is clicked.
                if (chart == null && overlays.Count > 0)
                    ToggleChart(overlays.FirstOrDefault(o => o.Screen.Primary) ?? overlays[0]);
            };

            // Autostart is switched on only on first run; later runs keep the user's choice.
            if (firstRun && !IsAutostart()) SetAutostart(true);

            // The signature is taken before building so OnTick rebuilds only on a real screen
            // change.
            screensSig = ScreensSignature();
            BuildOverlays();
            timer.Tick += delegate { OnTick(); };
            timer.Start();
            // Not awaited; the first result arrives later on the UI thread and repaints through
            // UpdateView.
            Fetch();
        }

        /// <summary>Спрашивает сервер. Никогда не падает — при ошибке остаётся старая цифра.</summary>
        private async Task Fetch()
        {
            // A call made while a request is in flight is dropped without touching lastTry.
            if (fetching) return;
            lastTry = DateTime.Now;
            // Without a token no request is sent; clearing data makes the badge show a dash with a
            // login prompt.
            if (cfg.Token == "")
            {
                data = null;
                lastError = "войдите в аккаунт";
                UpdateView();
                return;
            }
            // Set only after the token check, so every path that sets it also passes through the
            // finally that clears it.
            fetching = true;
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(
                    HttpMethod.Get, cfg.Url.TrimEnd('/') + "/api/v1/current");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", cfg.Token);
                HttpResponseMessage resp = await http.SendAsync(req);
                // A rejected token is wiped and saved, so the menu offers login again and later
                // polls stop at the token check above.
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    cfg.Token = "";
                    cfg.Save();
                    throw new Exception("войдите в аккаунт");
                }
                if (resp.StatusCode == HttpStatusCode.PaymentRequired)
                    throw new Exception("подписка закончилась");
                if (!resp.IsSuccessStatusCode)
                    throw new Exception(string.Format("сервер ответил {0}", (int)resp.StatusCode));
                string body = await resp.Content.ReadAsStringAsync();
                Dictionary<string, object> fresh =
                    new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body);
                // A reply with an earlier ts than the one shown is dropped so a late response
                // cannot roll the badge back; alerts are checked only for replies that are kept.
                if (!IsOlder(fresh, data))
                {
                    data = fresh;
                    CheckAlerts();
                }
                // Set even when the reply was dropped as older, since the server did answer, so
                // the badge is not greyed as stale.
                lastOk = DateTime.Now;
                lastError = "";
            }
            catch (Exception ex)
            {
                // Timeouts arrive as TaskCanceledException and connection failures as
                // HttpRequestException; any other message comes from the throws above or from the
                // JSON parser.
                lastError = ex is TaskCanceledException ? "нет ответа от сервера"
                    : ex is HttpRequestException ? "нет связи с сервером"
                    : ex.Message;
                // Login and subscription failures clear data so the badge shows a dash with the
                // reason; network errors keep the last value, which ViewState greys after three
                // minutes.
                if (ex.Message == "войдите в аккаунт" || ex.Message == "подписка закончилась")
                    data = null;
            }
            finally
            {
                fetching = false;
                // Runs on every outcome, so the badges always show the latest data or error.
                UpdateView();
            }
        }

        private async Task Logout()
        {
            // Server-side logout is best effort; any failure is ignored so the local token is
            // always cleared.
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(
                    HttpMethod.Post, cfg.Url.TrimEnd('/') + "/api/v1/auth/logout");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", cfg.Token);
                await http.SendAsync(req);
            }
            catch { }
            cfg.Token = "";
            cfg.Save();
            // With the token now empty, Fetch clears data and the badges switch to the login
            // prompt.
            lastTry = DateTime.MinValue;
            await Fetch();
        }

        // ---------- уведомления ----------
        private void Notify(string title, string text, ToolTipIcon icon, bool force = false)
        {
            // force bypasses the user's alert switch; every call here leaves it false.
            if (!cfg.Notify && !force) return;
            tray.ShowBalloonTip(10000, title, text, icon);
        }

        /// <summary>Слать снова не раньше, чем через minutes минут.</summary>
        private bool Due(string key, double minutes)
        {
            // Example with minutes 30: a call at 10:00 returns true and records 10:00, at 10:20
            // returns false, at 10:31 returns true again; with minutes 0 the check can never hold,
            // so it always returns true and just records the time.
            DateTime t;
            if (lastNotified.TryGetValue(key, out t) && (DateTime.Now - t).TotalMinutes < minutes)
                return false;
            lastNotified[key] = DateTime.Now;
            return true;
        }

        private void CheckAlerts()
        {
            string st = Field("status");
            string trend = Field("trend");
            string phrase = Field("phrase");
            // An empty or no-data status sends nothing; only prevStatus is updated, so the next
            // real status counts as a change and alerts.
            if (st == "нет данных" || st == "")
            {
                prevStatus = st;
                return;
            }
            bool low = st == "низкий" || st == "срочно низкий";
            bool high = st == "высокий" || st == "очень высокий";
            // A status change alerts once regardless of throttling; an unchanged low status falls
            // through to the reminder below.
            if (st != prevStatus)
            {
                if (st == "срочно низкий")
                {
                    // Recording the low alert now makes the 30-minute reminder count from this
                    // alert rather than from an older one.
                    Due("low", 0);
                    Notify("⚠️ Срочно: сахар очень низкий", phrase, ToolTipIcon.Error);
                }
                else if (st == "низкий")
                {
                    // Same reminder reset as for the urgent low status.
                    Due("low", 0);
                    Notify("Сахар низкий", phrase, ToolTipIcon.Warning);
                }
                else if (st == "очень высокий")
                    Notify("Сахар очень высокий", phrase, ToolTipIcon.Warning);
                else if (st == "высокий")
                    Notify("Сахар высокий", phrase, ToolTipIcon.Warning);
                else if (st == "норма"
                    && (prevStatus == "низкий" || prevStatus == "срочно низкий"))
                    Notify("Сахар вернулся в норму", phrase, ToolTipIcon.Info);
            }
            else if (low && Due("low", 30))
            {
                Notify(st == "срочно низкий" ? "⚠️ Сахар всё ещё очень низкий"
                    : "Сахар всё ещё низкий", phrase,
                    st == "срочно низкий" ? ToolTipIcon.Error : ToolTipIcon.Warning);
            }
            // тренд: только когда не тревога по уровню, чтобы не было разнобоя
            if (trend != prevTrend && !low && !high)
            {
                // A trend alert fires on the change into a fast trend, and each direction is
                // throttled to one per 20 minutes, so a trend that flips back and forth does not
                // repeat.
                if (trend == "быстро падает" && Due("fall", 20))
                    Notify("Сахар быстро падает", phrase, ToolTipIcon.Warning);
                else if (trend == "быстро растёт" && Due("rise", 20))
                    Notify("Сахар быстро растёт", phrase, ToolTipIcon.Info);
            }
            // Stored after all checks so each comparison above sees the previous reply.
            prevStatus = st;
            prevTrend = trend;
        }

        // ---------- вид ----------

        private string Field(string k)
        {
            object v;
            // Missing data, a missing key and a null value all give an empty string, which the
            // callers treat as no value.
            if (data == null || !data.TryGetValue(k, out v) || v == null)
                return "";
            // Invariant culture keeps numbers with a dot, the form TryNum parses.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static long? Timestamp(Dictionary<string, object> value)
        {
            object raw;
            // Accepts a JSON number or a numeric string under "ts"; anything else gives null.
            if (value == null || !value.TryGetValue("ts", out raw) || raw == null)
                return null;
            long ts;
            if (!long.TryParse(
                Convert.ToString(raw, CultureInfo.InvariantCulture), out ts))
                return null;
            return ts;
        }

        private static bool IsOlder(
            Dictionary<string, object> fresh,
            Dictionary<string, object> current)
        {
            // With no timestamp on the current reply any fresh reply is accepted; a fresh reply
            // without a timestamp counts as older. Example: current 1000, fresh 990 is older,
            // fresh 1000 is kept.
            long? currentTs = Timestamp(current);
            if (currentTs == null)
                return false;
            long? freshTs = Timestamp(fresh);
            return freshTs == null || freshTs < currentTs;
        }

        /// <summary>
        /// Returns the badge text, the tooltip and the (background, foreground) pair shared by all
        /// badges and the tray icon.
        /// </summary>
        private (string, string, (Color, Color)) ViewState()
        {
            if (data == null)
                return ("—", "MelteZa: " + lastError, Colors["нет данных"]);
            // Fallback text from "short" when no numeric value with a timestamp is present.
            string text = Field("short").Replace(" мин", "м");
            string tip = Field("phrase");
            double v;
            // With a numeric value and ts the text is rebuilt: value 5.64 gives "5,6" followed by
            // the arrow, and a reading 12 minutes old adds " · 12м".
            if (TryNum(Field("value"), out v) && Timestamp(data) is long ts)
            {
                // Whole minutes since ts by integer division, clamped to 0 for a timestamp in the
                // future.
                int age = Math.Max(0, (int)((DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) / 60));
                text = v.ToString("0.0", CultureInfo.InvariantCulture).Replace(".", ",")
                    + " " + Field("arrow");
                if (age > 10)
                    text += " · " + age + "м";
            }
            (Color, Color) c;
            if (!Colors.TryGetValue(Field("status"), out c))
                c = Colors["нет данных"];
            // данные отстали 3+ минут — серым, чтобы не казалось, что всё сейчас
            double stale = (DateTime.Now - lastOk).TotalMinutes;
            // The tooltip keeps the last phrase, prefixed with the whole minutes since the last
            // answer.
            if (stale > 3)
            {
                c = Colors["нет данных"];
                tip = string.Format("Нет связи с сервером {0} мин. Последнее: {1}",
                    (int)stale, tip);
            }
            return (text, tip, c);
        }

        private void UpdateView()
        {
            (string, string, (Color, Color)) vs = ViewState();
            foreach (Overlay o in overlays)
            {
                o.BackColor = vs.Item3.Item1;
                o.Label.ForeColor = vs.Item3.Item2;
                // Fit runs only when the text changes, because it re-measures the badge and also
                // resets its position.
                if (o.Label.Text != vs.Item1)
                {
                    o.Label.Text = vs.Item1;
                    Fit(o);
                }
                tooltip.SetToolTip(o.Label, vs.Item2);
            }
            SetTrayIcon(vs.Item1, vs.Item3);
            // NotifyIcon rejects tooltip text longer than 63 characters on .NET Framework, so
            // longer text is cut.
            tray.Text = vs.Item2.Length > 63 ? vs.Item2.Substring(0, 63) : vs.Item2;
        }

        private void SetTrayIcon(string text, (Color, Color) c)
        {
            // Takes the first number with an optional one-digit comma decimal, so "5,6 · 12м"
            // gives "5,6"; text without digits gives a dash.
            Match m = Regex.Match(text, @"\d+(,\d)?");
            string num = m.Success ? m.Value : "—";
            using (Bitmap bmp = new Bitmap(32, 32))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    // Smaller type for longer numbers so they fit 32 pixels: four or more
                    // characters use 12 px, three use 14 px, shorter 17 px.
                    using (Font f = new Font("Segoe UI", num.Length >= 4 ? 12
                        : num.Length == 3 ? 14 : 17f, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (SolidBrush b = new SolidBrush(c.Item2))
                    {
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                        g.Clear(c.Item1);
                        g.DrawString(num, f, b, new RectangleF(0, 0, 32, 32),
                            new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                    }
                }
                // GetHicon creates a new unmanaged icon that Icon.FromHandle does not own, so the
                // previous handle is destroyed once the new icon is set and this one is kept for
                // the next call.
                IntPtr h = bmp.GetHicon();
                tray.Icon = Icon.FromHandle(h);
                if (trayIconHandle != IntPtr.Zero) Native.DestroyIcon(trayIconHandle);
                trayIconHandle = h;
            }
        }

        // ---------- плашки ----------

        private Point DefaultLocation(Screen s, Size size)
        {
            Rectangle b = s.Bounds, wa = s.WorkingArea;
            float scale;
            // Scale comes from the screen device context's DPI, so the 300 or 150 pixel gap grows
            // on scaled displays.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) scale = g.DpiX / 96f;
            int gap = (int)((s.Primary ? 300 : 150) * scale);
            // Example: bounds bottom 1080, working area bottom 1040, badge height 26 gives y =
            // 1040 + (40 - 26) / 2 = 1047, centred in the taskbar strip.
            if (wa.Bottom < b.Bottom) // панель задач внизу — ставим на неё, левее часов
                return new Point(b.Right - gap - size.Width, wa.Bottom + (b.Bottom - wa.Bottom - size.Height) / 2);
            // Without a bottom taskbar the badge sits 8 pixels inside the working area's lower
            // right corner.
            return new Point(wa.Right - size.Width - 8, wa.Bottom - size.Height - 8);
        }

        private void Fit(Overlay o)
        {
            Size sz = TextRenderer.MeasureText(o.Label.Text, font);
            // Adds 14 by 6 pixels of padding around the measured text.
            o.ClientSize = new Size(sz.Width + 14, sz.Height + 6);
            Point p;
            // A position saved for this screen's device name wins over the default spot.
            o.Location = cfg.Positions.TryGetValue(o.Screen.DeviceName, out p)
                ? p : DefaultLocation(o.Screen, o.Size);
        }

        private void BuildOverlays()
        {
            // Old badges are closed and disposed before one new badge is made per current screen;
            // this runs at startup and after each screen change.
            foreach (Overlay o in overlays) { o.Close(); o.Dispose(); }
            overlays.Clear();
            foreach (Screen s in Screen.AllScreens)
            {
                Overlay o = new Overlay(s, font, menu);
                o.Label.MouseDown += delegate(object sender, MouseEventArgs e)
                {
                    // Only unlocked badges drag; locked ones toggle the chart on MouseUp instead.
                    if (e.Button != MouseButtons.Left || cfg.Locked) return;
                    Point before = o.Location;
                    Native.ReleaseCapture();
                    // SendMessage is synchronous, so the location compared below is read after the
                    // message has been handled.
                    Native.SendMessage(o.Handle, 0xA1, (IntPtr)2, IntPtr.Zero);
                    if (o.Location == before) { ToggleChart(o); return; } // не двигали = клик
                    // A moved badge stores its position per screen device name, so each monitor
                    // keeps its own spot.
                    cfg.Positions[o.Screen.DeviceName] = o.Location;
                    cfg.Save();
                    if (chartOwner == o && chart != null) chart.PlaceAbove(o.Bounds, o.Screen);
                };
                o.Label.MouseUp += delegate(object sender, MouseEventArgs e)
                {
                    // With the badges unlocked MouseDown already toggles the chart, so this fires
                    // only when locked to avoid a double toggle.
                    if (e.Button == MouseButtons.Left && cfg.Locked) ToggleChart(o);
                };
                o.Show();
                Fit(o);
                overlays.Add(o);
            }
            // New badges get the lock cursor and the current value at once instead of waiting for
            // the next update.
            ApplyLock();
            UpdateView();
        }

        private void ApplyLock()
        {
            foreach (Overlay o in overlays)
                o.Label.Cursor = cfg.Locked ? Cursors.Hand : Cursors.SizeAll;
        }

        // ---------- график ----------

        private void ToggleChart(Overlay o)
        {
            // Clicking the badge deactivates the open chart, which closes it just before this
            // call; the 400 ms window keeps that same click from reopening it.
            if ((DateTime.Now - chartClosedAt).TotalMilliseconds < 400 && chartOwner == o) return;
            // A second call on an open chart closes it; FormClosed then clears chart.
            if (chart != null) { chart.Close(); return; }
            chart = new ChartPopup();
            chartOwner = o;
            // Limits and daily maximum from the current reply are passed on only when they parse
            // as numbers.
            if (data != null)
            {
                double v;
                if (TryNum(Field("low"), out v)) chart.Low = v;
                if (TryNum(Field("high"), out v)) chart.High = v;
                if (TryNum(Field("day_max"), out v)) chart.DayMax = v;
            }
            // A range change reloads history; if a load is already running, LoadHistory itself
            // picks up the new range afterwards.
            chart.RangeChanged += delegate(int h) { LoadHistory(); };
            chart.Deactivate += delegate { if (chart != null) chart.Close(); };
            chart.FormClosed += delegate { chart = null; chartClosedAt = DateTime.Now; };
            chart.PlaceAbove(o.Bounds, o.Screen);
            chart.Show();
            chart.Activate();
            LoadHistory();
        }

        private static bool TryNum(string s, out double v)
        {
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private async Task LoadHistory()
        {
            // Keeps the chart in a local so the checks after the await can tell whether it was
            // closed or replaced meanwhile.
            ChartPopup c = chart;
            if (c == null || chartLoading) return;
            chartLoading = true;
            int hours = c.Hours;
            try
            {
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get,
                    cfg.Url.TrimEnd('/') + "/api/v1/history?hours=" + hours);
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer", cfg.Token);
                HttpResponseMessage resp = await http.SendAsync(req);
                if (resp.StatusCode == HttpStatusCode.PaymentRequired)
                    throw new Exception("Подписка закончилась");
                if (!resp.IsSuccessStatusCode)
                    throw new Exception(string.Format("сервер ответил {0}", (int)resp.StatusCode));
                string body = await resp.Content.ReadAsStringAsync();
                List<(DateTime, double)> pts = new List<(DateTime, double)>();
                // The raised limit keeps large history replies from being rejected by the
                // serializer's size check.
                JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                Dictionary<string, object> root = ser.Deserialize<Dictionary<string, object>>(body);
                object raw;
                // Expects "points" as a list of [unix seconds, value] pairs; entries of any other
                // shape are skipped.
                if (root != null && root.TryGetValue("points", out raw))
                {
                    System.Collections.IList list = raw as System.Collections.IList;
                    if (list != null)
                    {
                        foreach (object item in list)
                        {
                            System.Collections.IList pair = item as System.Collections.IList;
                            if (pair == null || pair.Count != 2) continue;
                            pts.Add((
                                DateTimeOffset.FromUnixTimeSeconds(
                                    Convert.ToInt64(pair[0])).LocalDateTime,
                                Convert.ToDouble(pair[1], CultureInfo.InvariantCulture)));
                        }
                    }
                }
                // Results apply only if the same chart is still open with the range that was
                // requested.
                if (c == chart && c.Hours == hours)
                {
                    c.Points = pts;
                    c.Error = "";
                    c.Title = "обновлено " + DateTime.Now.ToString("HH:mm");
                    chartLoadedAt = DateTime.Now;
                    c.Invalidate();
                }
            }
            catch (Exception ex)
            {
                // An error is shown only when the chart has no points yet; a failed refresh keeps
                // the previous curve.
                if (c == chart && c.Points == null)
                {
                    c.Error = ex is TaskCanceledException || ex is HttpRequestException
                        ? "Нет связи с сервером, повторю через минуту" : ex.Message;
                    c.Invalidate();
                }
                if (c == chart) chartLoadedAt = DateTime.Now;
            }
            finally
            {
                chartLoading = false;
            }
            if (chart != null && chart.Hours != hours) LoadHistory(); // диапазон сменился во время запроса
        }

        private static string ScreensSignature()
        {
            // Device name plus bounds per screen, so adding or removing a monitor, changing
            // resolution or rearranging screens changes the string.
            return string.Join(";", Screen.AllScreens.Select(s => s.DeviceName + "=" + s.Bounds));
        }

        private void OnTick()
        {
            tick++;
            // Counts 30 seconds from the start of the last attempt, since Fetch sets lastTry
            // before sending.
            if (!fetching && (DateTime.Now - lastTry).TotalSeconds >= 30)
                Fetch();

            if (tick % 2 == 0) // скрываемся, если полноэкранное приложение
            {
                Native.RECT r = new Native.RECT();
                IntPtr fg = Native.GetForegroundWindow();
                // The foreground window counts for the fullscreen test only when it is not the
                // desktop or a taskbar and its rectangle can be read.
                bool full = fg != IntPtr.Zero
                    && !new[] { "Progman", "WorkerW", "Shell_TrayWnd", "Shell_SecondaryTrayWnd" }.Contains(Native.ClassOf(fg))
                    && Native.GetWindowRect(fg, out r);
                foreach (Overlay o in overlays)
                {
                    Rectangle b = o.Screen.Bounds;
                    // A badge hides only when that window covers its whole screen; the flag makes
                    // Show and Hide run only on a change.
                    bool cover = full && r.Left <= b.Left && r.Top <= b.Top
                        && r.Right >= b.Right && r.Bottom >= b.Bottom;
                    if (cover && !o.HiddenForFullscreen) { o.Hide(); o.HiddenForFullscreen = true; }
                    else if (!cover && o.HiddenForFullscreen) { o.Show(); o.HiddenForFullscreen = false; }
                    // Visible badges are pushed on top again every two seconds.
                    if (!o.HiddenForFullscreen) Native.KeepOnTop(o.Handle);
                }
            }
            // Screen layout is checked every five seconds.
            if (tick % 5 == 0)
            {
                string sig = ScreensSignature();
                if (sig != screensSig) { screensSig = sig; BuildOverlays(); }
            }
            if (tick % 15 == 0) UpdateView();   // обновить «N мин назад»
            // An open chart reloads 60 seconds after its last load, unless a load is running.
            if (chart != null && !chartLoading
                && (DateTime.Now - chartLoadedAt).TotalSeconds >= 60)
                LoadHistory();
        }

        private void OpenAccountPage()
        {
            // Opens the service address with the default handler; failures are ignored.
            try { Process.Start(cfg.Url); }
            catch { }
        }

        // ---------- автозагрузка ----------

        private static bool IsAutostart()
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                string v = k != null ? k.GetValue(RunName) as string : null;
                // Quotes are stripped and case is ignored, so only an entry pointing to this
                // executable counts as enabled.
                return v != null && v.Trim('"').Equals(Application.ExecutablePath, StringComparison.OrdinalIgnoreCase);
            }
        }

        private static void SetAutostart(bool on)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // The path is quoted for the Run entry; DeleteValue with false does not throw when
                // the value is missing.
                if (on) k.SetValue(RunName, "\"" + Application.ExecutablePath + "\"");
                else k.DeleteValue(RunName, false);
            }
        }

        protected override void ExitThreadCore()
        {
            // The timer stops first so no tick touches the badges while they close.
            timer.Stop();
            if (chart != null) chart.Close();
            // Hiding removes the tray icon before it is disposed.
            tray.Visible = false;
            tray.Dispose();
            foreach (Overlay o in overlays) o.Close();
            base.ExitThreadCore();
        }

        /// <summary>Вход по почте и паролю.</summary>
        public static bool Login(Config cfg, HttpClient http)
        {
            string hint = "Тот же аккаунт, что в личном кабинете app.sugarwatch.example.";
            // The dialog reopens with a new hint after each failed attempt; it returns false only
            // on cancel and true once a token is saved.
            while (true)
            {
                using (Form f = new Form
                {
                    Text = "MelteZa — вход", FormBorderStyle = FormBorderStyle.FixedDialog,
                    MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen,
                    AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    Font = new Font("Segoe UI", 10f), Padding = new Padding(12),
                })
                {
                    TableLayoutPanel layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
                    Label note = new Label { AutoSize = true, MaximumSize = new Size(360, 0), Text = hint };
                    Label lm = new Label { AutoSize = true, Text = "Почта:" };
                    TextBox email = new TextBox { Width = 360, Text = cfg.Email };
                    Label lp = new Label { AutoSize = true, Text = "Пароль:" };
                    TextBox pass = new TextBox { Width = 360, UseSystemPasswordChar = true };
                    Button ok = new Button { Text = "Войти", AutoSize = true, DialogResult = DialogResult.OK };
                    foreach (Control c in new Control[] { note, lm, email, lp, pass, ok })
                    {
                        c.Margin = new Padding(0, 4, 0, 4);
                        layout.Controls.Add(c);
                    }
                    f.Controls.Add(layout);
                    f.AcceptButton = ok;
                    // Focus goes to the password box when an email is already known.
                    f.Shown += delegate { (cfg.Email == "" ? email : pass).Focus(); };
                    if (f.ShowDialog() != DialogResult.OK) return false;
                    cfg.Email = email.Text.Trim();
                    string body = new JavaScriptSerializer().Serialize(
                        new Dictionary<string, string> { { "email", cfg.Email }, { "password", pass.Text }, { "device", "Windows" } });
                    try
                    {
                        // Running the request through Task.Run keeps its awaits off the UI
                        // synchronization context, so blocking here with GetResult does not
                        // deadlock.
                        Tuple<int, string> resp = Task.Run(async () =>
                        {
                            HttpResponseMessage r = await http.PostAsync(cfg.Url.TrimEnd('/') + "/api/v1/auth/login",
                                new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
                            return Tuple.Create((int)r.StatusCode, await r.Content.ReadAsStringAsync());
                        }).GetAwaiter().GetResult();
                        object t;
                        // Success needs status 200 and a string token in the reply; anything else
                        // sets a hint and loops.
                        if (resp.Item1 == 200
                            && new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(resp.Item2).TryGetValue("token", out t)
                            && t as string != null)
                        {
                            cfg.Token = (string)t;
                            cfg.Save();
                            return true;
                        }
                        // 401 means wrong credentials; any other status gets the generic hint
                        // about email and password length.
                        hint = resp.Item1 == 401 ? "Неверная почта или пароль." : "Проверьте почту и пароль (не короче 8 символов).";
                    }
                    catch (Exception)
                    {
                        hint = "Нет связи с сервером. Попробуйте ещё раз.";
                    }
                    // Saves the email typed even after a failure, so the next dialog opens with it
                    // filled in.
                    cfg.Save();
                }
            }
        }

    }
}
