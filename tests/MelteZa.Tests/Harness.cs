/*
 * What the tests share: each test gets its own settings folder and the glucose service stand-in on
 * a free loopback port, starts App the way Program does, reaches the menu through the badge, and
 * pumps the message loop while it waits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelteZa.Tests
{
    internal sealed class Harness : IDisposable
    {
        public const string Email = "user@example.com", Password = "password1";
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "melteza-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        /// <summary>"title | text" of every balloon the tray showed.</summary>
        public readonly List<string> Balloons = new List<string>();
        public App App;
        private Process service;

        public Harness()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
        }

        public string Url => "http://127.0.0.1:" + Port;
        public Overlay Badge => Application.OpenForms.OfType<Overlay>().Single();
        public ChartPopup Chart => Application.OpenForms.OfType<ChartPopup>().SingleOrDefault();
        public string Tip => Get<ToolTip>("tooltip").GetToolTip(Badge.Label);

        /// <summary>As Program starts it: first run when there is no settings file yet.</summary>
        public App Start()
        {
            App = new App(!File.Exists(Config.FilePath));
            Get<NotifyIcon>("tray").BalloonTipShown += delegate
            {
                Form b = Application.OpenForms.Cast<Form>().Last(f => f.GetType().Name == "BalloonWindow");
                Balloons.Add(b.GetType().GetProperty("Title").GetValue(b) + " | " + b.Text);
            };
            Pump(300);
            return App;
        }

        public void Restart()
        {
            App.ExitThread();
            Pump(100);
            Start();
        }

        /// <summary>Opens the badge's menu as a right click does and finds the item by its text's start.</summary>
        public ToolStripMenuItem Item(string text)
        {
            ContextMenuStrip menu = Badge.Label.ContextMenuStrip;
            menu.Show(Badge.Label, Point.Empty);
            Pump(50);
            menu.Close();
            return menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(text));
        }

        public void Click(string text)
        {
            Item(text).PerformClick();
            Pump(100);
        }

        /// <summary>A left press and release on the badge, with no move in between.</summary>
        public void ClickBadge()
        {
            MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0);
            Call(Badge.Label, "OnMouseDown", e);
            Call(Badge.Label, "OnMouseUp", e);
            Pump(100);
        }

        /// <summary>
        /// Answers the login dialogs that the action opens, one answer each: email and password
        /// with Войти pressed, or null to close the dialog; returns the hint each dialog showed.
        /// </summary>
        public List<string> Login(Action action, params string[][] answers)
        {
            List<string> hints = new List<string>();
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 50 };
            t.Tick += delegate
            {
                Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "MelteZa — вход" && x.Visible);
                if (f == null || f.Tag != null || hints.Count == answers.Length) return;
                f.Tag = "answered";
                Control layout = f.Controls[0];
                hints.Add(layout.Controls.OfType<Label>().First().Text);
                string[] answer = answers[hints.Count - 1];
                if (answer == null) { f.Close(); return; }
                TextBox[] boxes = layout.Controls.OfType<TextBox>().ToArray();
                boxes[0].Text = answer[0];
                boxes[1].Text = answer[1];
                layout.Controls.OfType<Button>().Single().PerformClick();
            };
            t.Start();
            action();
            t.Stop();
            return hints;
        }

        /// <summary>
        /// The stand-in's data file: one account with its paid_until and readings given as
        /// (seconds ago, value).
        /// </summary>
        public void Data(string paidUntil, params (int, double)[] readings)
        {
            File.WriteAllText(Path.Combine(Dir, "data.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "accounts", new[] { new Dictionary<string, object>
                {
                    { "email", Email }, { "password", Password }, { "paid_until", paidUntil },
                    { "low", 3.9 }, { "high", 10.0 },
                    { "readings", readings.Select(r => new object[] { -r.Item1, r.Item2 }).ToArray() },
                } } },
            }));
        }

        public void StartService()
        {
            service = Process.Start(new ProcessStartInfo("mono",
                string.Format("GlucoseService.exe {0} \"{1}\"", Port, Path.Combine(Dir, "data.json")))
            {
                UseShellExecute = false, RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            });
            service.StandardOutput.ReadLine();   // "listening on …"
        }

        public void StopService()
        {
            if (service == null) return;
            service.Kill();
            service.WaitForExit();
            service = null;
        }

        /// <summary>Signs in with the stand-in and saves the token, as a returning user's settings hold it.</summary>
        public void SignedIn()
        {
            using (HttpClient http = new HttpClient())
            {
                string body = http.PostAsync(Url + "/api/v1/auth/login", new StringContent(
                    "{\"email\":\"" + Email + "\",\"password\":\"" + Password + "\"}")).Result.Content.ReadAsStringAsync().Result;
                string token = (string)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body)["token"];
                new Config { Url = Url, Token = token, Email = Email }.Save();
            }
        }

        public T Get<T>(string field)
        {
            return (T)typeof(App).GetField(field, Private).GetValue(App);
        }

        public void Set(string field, object value)
        {
            typeof(App).GetField(field, Private).SetValue(App, value);
        }

        public static object Call(object target, string method, params object[] args)
        {
            return target.GetType().GetMethod(method, Private | BindingFlags.Public,
                null, args.Select(a => a.GetType()).ToArray(), null).Invoke(target, args);
        }

        public static void Pump(int ms)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
        }

        public static bool Wait(Func<bool> done, int ms = 8000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(10); }
            return done();
        }

        public void Dispose()
        {
            if (App != null) App.ExitThread();
            StopService();
            Pump(50);
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                if (k != null) k.DeleteValue("MelteZa", false);
            Directory.Delete(Dir, true);
        }
    }
}
