/*
 * The jobs of the tray program itself: start, autostart, lock and reset of the badges, the account
 * page and exit; and the settings file they rest on.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace MelteZa.Tests
{
    /// <summary>
    /// xUnit builds a new instance, and so a new Harness, for each test and calls Dispose after it.
    /// </summary>
    public class AppTests : System.IDisposable
    {
        private readonly Harness h = new Harness();

        public void Dispose()
        {
            h.Dispose();
        }

        /// <summary>
        /// True when a MelteZa value exists under the per-user Run key, whatever it holds.
        /// </summary>
        private static bool RunValueSet()
        {
            // OpenSubKey gives null when the key is missing, hence the null check.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                return k != null && k.GetValue("MelteZa") != null;
        }

        [Fact]
        public void FirstStartShowsDashBadgeWritesSettingsAndSetsAutostartOnce()
        {
            h.Start();
            Overlay badge = h.Badge;
            Rectangle wa = badge.Screen.WorkingArea;
            Assert.Equal("—", badge.Label.Text);
            Assert.Equal("MelteZa: войдите в аккаунт", h.Tip);
            // The default spot is 8 px in from the right and bottom of the working area.
            Assert.Equal(new Point(wa.Right - badge.Width - 8, wa.Bottom - badge.Height - 8), badge.Location);
            Assert.True(File.Exists(Config.FilePath));
            Assert.True(RunValueSet());

            // The user switches autostart off; the next start must not switch it on again.
            h.Click("Запускать вместе с Windows");
            // The settings file now exists, so Program passes firstRun false and autostart is left
            // as the user set it.
            h.Restart();
            Assert.False(RunValueSet());
            Assert.False(h.Item("Запускать вместе с Windows").Checked);
        }

        [Fact]
        public void AutostartItemSwitchesRunValueAndCheckMark()
        {
            h.Start();
            // Read rather than assumed, since the Run value may be left over; only the toggling is
            // checked.
            bool before = RunValueSet();
            h.Click("Запускать вместе с Windows");
            Assert.Equal(!before, RunValueSet());
            Assert.Equal(!before, h.Item("Запускать вместе с Windows").Checked);
            h.Click("Запускать вместе с Windows");
            Assert.Equal(before, RunValueSet());
        }

        [Fact]
        public void LockIsSavedAndResetPutsBadgeBackToDefault()
        {
            // Saved before Start so the position keyed by the screen's device name is the one App
            // loads.
            new Config { Positions = { { Screen.PrimaryScreen.DeviceName, new Point(100, 120) } } }.Save();
            h.Start();
            Assert.Equal(new Point(100, 120), h.Badge.Location);
            Assert.Equal(Cursors.SizeAll, h.Badge.Label.Cursor);

            h.Click("Закрепить плашки");
            Assert.True(Config.Load().Locked);
            Assert.True(h.Item("Закрепить плашки").Checked);
            Assert.Equal(Cursors.Hand, h.Badge.Label.Cursor);

            h.Click("Вернуть плашки к часам");
            // Reset removes every saved position and puts the badge back in the default corner.
            Assert.Empty(Config.Load().Positions);
            Rectangle wa = h.Badge.Screen.WorkingArea;
            Assert.Equal(new Point(wa.Right - h.Badge.Width - 8, wa.Bottom - h.Badge.Height - 8), h.Badge.Location);
        }

        [Fact]
        public void AccountPageFailureIsIgnoredAndExitClosesBadgesAndTray()
        {
            // Mono 6.8 cannot hand a URL to xdg-open, so Process.Start throws here; the program
            // must go on.
            h.Start();
            h.Click("Открыть личный кабинет");
            // The tray double-click is raised through its protected handler; with the page failing
            // to open, the badge must still be shown.
            Harness.Call(h.Get<NotifyIcon>("tray"), "OnDoubleClick", System.EventArgs.Empty);
            Assert.True(h.Badge.Visible);

            bool ended = false;
            h.App.ThreadExit += delegate { ended = true; };
            h.Click("Выход");
            Assert.True(ended);
            Assert.Empty(Application.OpenForms.OfType<Overlay>());
            Assert.False(h.Get<NotifyIcon>("tray").Visible);
            h.App = null;
        }

        [Fact]
        public void ConfigRoundTripsAndFallsBackToDefaults()
        {
            new Config
            {
                // A negative coordinate checks that positions off the screen's origin survive the
                // JSON round trip.
                Url = "http://127.0.0.1:1", Token = "t", Email = "a@b.c", Notify = false, Locked = true,
                Positions = new Dictionary<string, Point> { { "DISPLAY1", new Point(5, -6) } },
            }.Save();
            Config c = Config.Load();
            Assert.Equal(("http://127.0.0.1:1", "t", "a@b.c", false, true), (c.Url, c.Token, c.Email, c.Notify, c.Locked));
            Assert.Equal(new Point(5, -6), c.Positions.Single(p => p.Key == "DISPLAY1").Value);

            // Unparsable content makes Load fall back to defaults instead of throwing.
            File.WriteAllText(Config.FilePath, "{ not json");
            c = Config.Load();
            Assert.Equal(("https://app.sugarwatch.example", "", true), (c.Url, c.Token, c.Notify));
        }
    }
}
