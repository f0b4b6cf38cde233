/*
 * The jobs that talk to the glucose service stand-in: sign in, the current reading, sign out, a
 * refused token or subscription, and alerts; then the rules they rest on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Net.Http;
using Xunit;

namespace MelteZa.Tests
{
    public class ServiceTests : IDisposable
    {
        private const string Paid = "2099-01-01";
        private readonly Harness h = new Harness();

        public void Dispose()
        {
            h.Dispose();
        }

        /// <summary>Two readings five minutes apart with the same value: a steady level.</summary>
        private void Steady(double value)
        {
            // The readings are 360 and 60 seconds old, so they are five minutes apart, and the
            // newest one is a minute old. That is why the balloon texts below end in "1 мин
            // назад".
            h.Data(Paid, (360, value), (60, value));
        }

        private List<string> Titles()
        {
            // Harness stores each balloon as "title | text", so keeping what comes before the
            // first " | " leaves only the title.
            return h.Balloons.ConvertAll(b => b.Substring(0, b.IndexOf(" | ")));
        }

        private void Refresh()
        {
            h.Click("Обновить сейчас");
            // Waits for App's private fetching flag to clear, for at most Wait's default 8000 ms.
            // The result is not checked, so a fetch that hangs only shows up in later asserts.
            Harness.Wait(() => !h.Get<bool>("fetching"));
        }

        private void SignedInAndStarted(double value)
        {
            SignedInAndStarted((360, value), (60, value));
        }

        private void SignedInAndStarted(params (int, double)[] readings)
        {
            // The order matters. The data file is written before the service is started with its
            // path. SignedIn needs the running service to get a token. Start comes last, so App
            // finds saved settings holding that token.
            h.Data(Paid, readings);
            h.StartService();
            h.SignedIn();
            h.Start();
            Assert.True(Harness.Wait(() => h.Badge.Label.Text != "—"));
        }

        [Fact]
        public void SignInRetriesOnBadAnswersThenShowsReading()
        {
            Steady(5.6);
            h.StartService();
            // A settings file with a Url but no token means Start passes false for first run, and
            // App opens signed out.
            new Config { Url = h.Url }.Save();
            h.Start();
            // Each hint is what a dialog showed when it opened. The first is the default text. The
            // second reports the wrong password. The third reports "short12", which has only seven
            // characters.
            List<string> hints = h.Login(() => h.Click("Войти…"),
                new[] { Harness.Email, "wrongpass" }, new[] { Harness.Email, "short12" },
                new[] { Harness.Email, Harness.Password });
            Assert.Equal(new[] { "Тот же аккаунт, что в личном кабинете app.sugarwatch.example.",
                "Неверная почта или пароль.", "Проверьте почту и пароль (не короче 8 символов)." }, hints);
            // 5.6 shows with a comma as the decimal separator and a steady arrow.
            Assert.True(Harness.Wait(() => h.Badge.Label.Text == "5,6 →"));
            Assert.Equal("Выйти (" + Harness.Email + ")", h.Item("Выйти").Text);
            Assert.NotEqual("", Config.Load().Token);
        }

        [Fact]
        public void SignInWithoutServiceSaysNoConnectionAndCancelCloses()
        {
            new Config { Url = h.Url }.Save();
            h.Start();
            // No service is running, so the first attempt fails. The null answer closes the second
            // dialog, and hints[1] is the message that dialog showed.
            List<string> hints = h.Login(() => h.Click("Войти…"), new[] { Harness.Email, Harness.Password }, null);
            Assert.Equal("Нет связи с сервером. Попробуйте ещё раз.", hints[1]);
            Assert.Equal("", Config.Load().Token);
            Assert.Equal("Войти…", h.Item("Войти").Text);
        }

        [Fact]
        public void ReadingShowsWithAgeAndStatusAndFollowsEditedData()
        {
            // The newest reading is 720 seconds old, which is 12 minutes and gives the "· 12м"
            // suffix. A change of 0.04 over five minutes still shows as steady.
            SignedInAndStarted((1020, 5.6), (720, 5.64));
            Assert.Equal("5,6 → · 12м", h.Badge.Label.Text);
            Assert.Equal(ColorTranslator.FromHtml("#1E293B"), h.Badge.BackColor);
            Assert.Equal(ColorTranslator.FromHtml("#4ADE80"), h.Badge.Label.ForeColor);
            Assert.Equal("Сахар 5,6 ммоль/л, стабильно, 12 мин назад", h.Tip);
            Assert.NotNull(h.Get<System.Windows.Forms.NotifyIcon>("tray").Icon);

            // A due poll picks up an edited reading, and so does "Обновить сейчас".
            Steady(11.2);
            // Backdating lastTry by 31 seconds makes the next timer poll count as due, without
            // waiting out the interval.
            h.Set("lastTry", DateTime.Now.AddSeconds(-31));
            Assert.True(Harness.Wait(() => h.Badge.Label.Text == "11,2 →"));
            // 11.2 is above the account's high of 10.0, and the badge turns amber. 3.5 is below
            // the low of 3.9, and it turns red.
            Assert.Equal(ColorTranslator.FromHtml("#92400E"), h.Badge.BackColor);
            Steady(3.5);
            Refresh();
            Assert.Equal("3,5 →", h.Badge.Label.Text);
            Assert.Equal(ColorTranslator.FromHtml("#B91C1C"), h.Badge.BackColor);
        }

        [Fact]
        public void SignOutForgetsTokenAndShowsDash()
        {
            SignedInAndStarted(5.6);
            // The token is kept so the test can check that the service refuses it after sign out.
            string token = Config.Load().Token;
            h.Click("Выйти");
            Assert.True(Harness.Wait(() => h.Badge.Label.Text == "—"));
            Assert.Equal("MelteZa: войдите в аккаунт", h.Tip);
            Assert.Equal("", Config.Load().Token);
            using (HttpClient http = new HttpClient())
            {
                HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Get, h.Url + "/api/v1/current");
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // A 401 shows that signing out also ended the token on the service, not just in
                // the settings file.
                Assert.Equal(HttpStatusCode.Unauthorized, http.SendAsync(req).Result.StatusCode);
            }
        }

        [Fact]
        public void RefusedTokenIsWipedAndEndedSubscriptionShowsDash()
        {
            SignedInAndStarted(5.6);
            h.StopService();
            h.StartService();   // a restarted service knows no tokens
            Refresh();
            Assert.Equal("", Config.Load().Token);
            Assert.Equal("Войти…", h.Item("Войти").Text);
            Assert.Equal("—", h.Badge.Label.Text);

            // paid_until now lies in the past. SignedIn saves a fresh token, and Restart starts
            // App with it.
            h.Data("2020-01-01", (60, 5.6));
            h.SignedIn();
            h.Restart();
            Assert.True(Harness.Wait(() => h.Tip == "MelteZa: подписка закончилась"));
            Assert.Equal("—", h.Badge.Label.Text);
        }

        [Fact]
        public void AlertSwitchAndTestBalloon()
        {
            SignedInAndStarted(5.6);
            Steady(3.5);
            Refresh();
            Assert.Equal(new[] { "Сахар низкий | Сахар 3,5 ммоль/л, стабильно, 1 мин назад" }, h.Balloons);

            // Turning alerts off saves Notify as false. After that, neither the test balloon nor
            // the return from low to normal adds a balloon.
            h.Click("Уведомления на ПК");
            Assert.False(Config.Load().Notify);
            Assert.False(h.Item("Уведомления на ПК").Checked);
            h.Click("Проверить уведомление");
            Steady(5.6);
            Refresh();
            Assert.Single(h.Balloons);

            h.Click("Уведомления на ПК");
            Assert.True(h.Item("Уведомления на ПК").Checked);
            h.Click("Проверить уведомление");
            // Index 1 because the low alert from above is Balloons[0].
            Assert.Equal("Сахар — проверка | Так будут выглядеть уведомления. Сахар 5,6 ммоль/л, стабильно, 1 мин назад",
                h.Balloons[1]);
        }

        [Fact]
        public void LevelAlertsFireOnChangesAndLowRemindsAfterHalfAnHour()
        {
            SignedInAndStarted(5.6);
            // Six titles for eight values. The 5.0 after 14.2 adds none, and neither does the
            // repeated 3.5.
            foreach (double v in new[] { 3.5, 2.8, 5.0, 10.5, 14.2, 5.0, 3.5, 3.5 })
            {
                Steady(v);
                Refresh();
            }
            Assert.Equal(new[] { "Сахар низкий", "⚠️ Срочно: сахар очень низкий", "Сахар вернулся в норму",
                "Сахар высокий", "Сахар очень высокий", "Сахар низкий" },
                Titles());

            // Still low: nothing until 30 minutes after the last low alert.
            Dictionary<string, DateTime> sent = h.Get<Dictionary<string, DateTime>>("lastNotified");
            // With the last low alert 29 minutes back, there is no reminder. At 31 minutes, one
            // comes.
            sent["low"] = DateTime.Now.AddMinutes(-29);
            Refresh();
            Assert.Equal(6, h.Balloons.Count);
            sent["low"] = DateTime.Now.AddMinutes(-31);
            Refresh();
            Assert.Equal("Сахар всё ещё низкий", Titles()[6]);
        }

        [Fact]
        public void FastTrendAlertsOnlyAtNormalLevelAndOncePerTwentyMinutes()
        {
            SignedInAndStarted(8.0);
            h.Data(Paid, (360, 13.0), (60, 11.0));   // falls fast, but high: the level alert alone
            Refresh();
            Assert.Equal(new[] { "Сахар высокий" }, Titles());
            // Each pair is (older, newer) five minutes apart. (9.0, 7.0) is a fast fall at a
            // normal level. Its second occurrence adds nothing, because the first fall alert was
            // sent moments before.
            foreach ((double, double) fall in new[] { (7.0, 7.0), (9.0, 7.0), (7.0, 7.0), (9.0, 7.0) })
            {
                h.Data(Paid, (360, fall.Item1), (60, fall.Item2));
                Refresh();
            }
            Assert.Equal(new[] { "Сахар высокий", "Сахар быстро падает" }, Titles());
            // A fast rise gets its own alert, even though a fast fall alert was just sent.
            h.Data(Paid, (360, 5.0), (60, 7.0));
            Refresh();
            Assert.Equal("Сахар быстро растёт", Titles()[2]);
        }

        [Fact]
        public void OlderRepliesAreDroppedAndSilenceGreysTheBadge()
        {
            SignedInAndStarted((600, 5.6), (60, 5.6));
            Assert.Equal("5,6 →", h.Badge.Label.Text);
            // Only the older reading is left, which would show "· 10м". The unchanged text shows
            // that App kept the newer reading it already had.
            h.Data(Paid, (600, 5.6));
            Refresh();
            Assert.Equal("5,6 →", h.Badge.Label.Text);

            h.StopService();
            Refresh();
            // Right after the service stops, the badge keeps its normal background.
            Assert.Equal(ColorTranslator.FromHtml("#1E293B"), h.Badge.BackColor);
            // Backdating lastOk by four minutes greys the badge. The last reading stays, and the
            // tooltip counts the minutes without a connection.
            h.Set("lastOk", DateTime.Now.AddMinutes(-4));
            Refresh();
            Assert.Equal("5,6 →", h.Badge.Label.Text);
            Assert.Equal(ColorTranslator.FromHtml("#374151"), h.Badge.BackColor);
            Assert.StartsWith("Нет связи с сервером 4 мин. Последнее: Сахар 5,6", h.Tip);
        }
    }
}
