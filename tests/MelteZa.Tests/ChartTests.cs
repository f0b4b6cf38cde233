/*
 * The chart jobs against the glucose service stand-in: opening it from a badge, the menu or an
 * alert, picking a range, closing it, its error texts and its reload a minute after a load.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MelteZa.Tests
{
    /// <summary>
    /// As in AppTests, each test gets its own Harness, disposed afterwards.
    /// </summary>
    public class ChartTests : IDisposable
    {
        private readonly Harness h = new Harness();

        public void Dispose()
        {
            h.Dispose();
        }

        /// <summary>Readings every half hour over the last 13 hours.</summary>
        private static (int, double)[] HalfHourly()
        {
            // Offsets 60 s plus 30 min steps, values cycling 5 to 9; read as seconds before now, a
            // 3 h window holds offsets 60 to 9060, the 6 points asserted below, 6 h holds 12 and
            // 24 h all 27.
            return Enumerable.Range(0, 27).Select(i => (60 + i * 1800, 5.0 + i % 5)).ToArray();
        }

        private void Started()
        {
            // A paid-until far ahead keeps the service from answering 402.
            h.Data("2099-01-01", HalfHourly());
            h.StartService();
            h.SignedIn();
            h.Start();
            // The dash goes once a reading has arrived, so the app is polling the service.
            Assert.True(Harness.Wait(() => h.Badge.Label.Text != "—"));
        }

        private ChartPopup Loaded()
        {
            ChartPopup c = h.Chart;
            Assert.NotNull(c);
            // Points stay null until the first history load lands.
            Assert.True(Harness.Wait(() => c.Points != null));
            return c;
        }

        private static void Range(ChartPopup c, string text)
        {
            c.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        [Fact]
        public void BadgeClickOpensChartAboveItWithTheCurve()
        {
            Started();
            h.ClickBadge();   // unlocked: the press with no move
            ChartPopup c = Loaded();
            // Six points is the default 3 h window of HalfHourly.
            Assert.Equal(6, c.Points.Count);
            Assert.Matches(@"^обновлено \d\d:\d\d$", c.Title);
            Assert.True(c.Bottom <= h.Badge.Top && c.Right <= h.Badge.Screen.WorkingArea.Right);
            using (Bitmap shot = new Bitmap(c.Width, c.Height))
            {
                c.DrawToBitmap(shot, new Rectangle(Point.Empty, c.Size));
                Color curve = ColorTranslator.FromHtml("#4ADE80");
                // Scans every pixel for the exact curve colour; antialiasing blurs edges, but the
                // 2 px line still has solid pixels.
                Assert.Contains(Enumerable.Range(0, shot.Width * shot.Height),
                    i => shot.GetPixel(i % shot.Width, i / shot.Width).ToArgb() == curve.ToArgb());
            }

            h.ClickBadge();
            Assert.True(Harness.Wait(() => h.Chart == null));
            h.Click("Закрепить плашки");
            Harness.Pump(400);
            h.ClickBadge();   // locked: the release
            Loaded();
        }

        [Fact]
        public void PickedRangeReloadsAndOnePickedDuringALoadFollowsIt()
        {
            Started();
            h.ClickBadge();
            ChartPopup c = Loaded();
            Range(c, "6 ч");
            Assert.True(Harness.Wait(() => c.Points.Count == 12));
            Range(c, "12 ч");
            // 24 h is picked while the 12 h load may still run; 27 points and Hours 24 show the
            // later pick is the one kept.
            Range(c, "24 ч");
            Assert.True(Harness.Wait(() => c.Points.Count == 27));
            Assert.Equal(24, c.Hours);
        }

        [Fact]
        public void MenuAndAlertOpenItAtPrimaryBadgeAndItClosesOnSecondClickOrElsewhere()
        {
            Started();
            h.Click("Показать график");
            Assert.True(Loaded().Bottom <= h.Badge.Top);
            h.ClickBadge();
            Assert.True(Harness.Wait(() => h.Chart == null));

            Harness.Pump(400);
            NotifyIcon tray = h.Get<NotifyIcon>("tray");
            Harness.Call(tray, "OnBalloonTipClicked", EventArgs.Empty);
            ChartPopup c = Loaded();
            Harness.Call(tray, "OnBalloonTipClicked", EventArgs.Empty);
            // A second balloon click keeps the open popup instead of closing it.
            Assert.Same(c, h.Chart);
            // A click elsewhere takes the activation away; no window manager runs under Xvfb to
            // do that, so the chart is told the way Windows tells it.
            Harness.Call(c, "OnDeactivate", EventArgs.Empty);
            Assert.True(Harness.Wait(() => h.Chart == null));
        }

        [Fact]
        public void OpenChartReloadsAMinuteAfterItsLastLoad()
        {
            Started();
            h.ClickBadge();
            ChartPopup c = Loaded();
            // One more reading 30 s ago, so a fresh 3 h load returns 7 points.
            h.Data("2099-01-01", HalfHourly().Concat(new[] { (30, 5.0) }).ToArray());
            Harness.Pump(2500);
            // Two and a half seconds are not enough for a reload, so the old 6 remain.
            Assert.Equal(6, c.Points.Count);
            // Back-dating the last load by 61 s makes the minute look elapsed.
            h.Set("chartLoadedAt", DateTime.Now.AddSeconds(-61));
            Assert.True(Harness.Wait(() => c.Points.Count == 7));
        }

        [Fact]
        public void ErrorsShowAndAFailedLoadIsRetriedAMinuteLater()
        {
            // No service yet, so the first load fails to connect; the unknown token matters once
            // it starts.
            new Config { Url = h.Url, Token = "unknown" }.Save();
            h.Data("2020-01-01", (60, 5.6));   // an ended subscription
            h.Start();
            h.ClickBadge();
            ChartPopup c = h.Chart;
            Assert.True(Harness.Wait(() => c.Error != ""));
            Assert.Equal("Нет связи с сервером, повторю через минуту", c.Error);

            h.StartService();
            Harness.Pump(2500);
            Assert.Equal("Нет связи с сервером, повторю через минуту", c.Error);
            h.Set("chartLoadedAt", DateTime.Now.AddSeconds(-61));
            // The service now answers, but the unknown token gets 401, shown as its status text.
            Assert.True(Harness.Wait(() => c.Error == "сервер ответил 401"));

            h.SignedIn();
            h.Restart();
            h.ClickBadge();
            // Signed in with a past paid-until, the 402 answer shows as the subscription message.
            Assert.True(Harness.Wait(() => h.Chart.Error == "Подписка закончилась"));
        }
    }
}
