/*
 * Stand-in for the glucose web service that MelteZa talks to, for running and testing the program
 * where the real service cannot be had. It listens on 127.0.0.1 at the port given first on the
 * command line and answers the calls the app makes: login, logout, the current reading and the
 * history. Accounts and readings come from the JSON file given second, read again on every request,
 * so that editing it changes what the next poll shows. A reading time of zero or less counts in
 * seconds from now, so a sample file stays current; a positive one is unix seconds. Tokens live in
 * memory only and are forgotten when the service stops.
 *
 * Usage: mono GlucoseService.exe PORT DATA.json
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace GlucoseService
{
    internal static class Program
    {
        /// <summary>Issued token to the account's email.</summary>
        private static readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        private static string dataPath;

        private static void Main(string[] args)
        {
            dataPath = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                int status;
                object reply;
                try
                {
                    status = Handle(ctx.Request, out reply);
                }
                catch (Exception ex)
                {
                    status = 500;
                    reply = new Dictionary<string, object> { { "error", ex.Message } };
                }
                byte[] bytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(reply));
                // The listener may have answered already (a POST without a length gets 411) or the
                // client may have gone; either way the next request is served.
                try
                {
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    ctx.Response.ContentLength64 = bytes.Length;
                    ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    ctx.Response.Close();
                }
                catch (Exception) { }
            }
        }

        private static Dictionary<string, object> Error(string message)
        {
            return new Dictionary<string, object> { { "error", message } };
        }

        private static int Handle(HttpListenerRequest req, out object reply)
        {
            string path = req.Url.AbsolutePath.TrimEnd('/');
            string auth = req.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : "";
            if (req.HttpMethod == "POST" && path == "/api/v1/auth/login")
                return Login(req, out reply);
            if (req.HttpMethod == "POST" && path == "/api/v1/auth/logout")
            {
                tokens.Remove(token);
                reply = new Dictionary<string, object>();
                return 200;
            }
            if (req.HttpMethod != "GET" || (path != "/api/v1/current" && path != "/api/v1/history"))
            {
                reply = Error("not found");
                return 404;
            }
            // The account is looked up again in the file, so a removed account loses its tokens.
            string email;
            Dictionary<string, object> account = null;
            if (tokens.TryGetValue(token, out email))
                account = Accounts().FirstOrDefault(a => Str(a, "email") == email);
            if (account == null)
            {
                reply = Error("unauthorized");
                return 401;
            }
            if (DateTime.Parse(Str(account, "paid_until"), CultureInfo.InvariantCulture) < DateTime.Now)
            {
                reply = Error("payment required");
                return 402;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            List<(long, double)> readings = Readings(account, now);
            if (path == "/api/v1/history")
            {
                int hours = int.Parse(req.QueryString["hours"] ?? "3", CultureInfo.InvariantCulture);
                reply = new Dictionary<string, object>
                {
                    { "points", readings.Where(r => r.Item1 >= now - hours * 3600L && r.Item1 <= now)
                        .Select(r => new object[] { r.Item1, r.Item2 }).ToList() },
                };
                return 200;
            }
            reply = Current(account, readings, now);
            return 200;
        }

        private static int Login(HttpListenerRequest req, out object reply)
        {
            Dictionary<string, object> body;
            using (StreamReader sr = new StreamReader(req.InputStream, Encoding.UTF8))
                body = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
            string email = Str(body, "email"), password = Str(body, "password");
            if (!email.Contains("@") || password.Length < 8)
            {
                reply = Error("bad request");
                return 400;
            }
            Dictionary<string, object> account = Accounts().FirstOrDefault(a =>
                string.Equals(Str(a, "email"), email, StringComparison.OrdinalIgnoreCase));
            if (account == null || Str(account, "password") != password)
            {
                reply = Error("unauthorized");
                return 401;
            }
            string token = Guid.NewGuid().ToString("N");
            tokens[token] = Str(account, "email");
            reply = new Dictionary<string, object> { { "token", token } };
            return 200;
        }

        private static Dictionary<string, object> Current(
            Dictionary<string, object> account, List<(long, double)> readings, long now)
        {
            double low = Num(account["low"]), high = Num(account["high"]);
            Dictionary<string, object> reply = new Dictionary<string, object>
            {
                { "low", low }, { "high", high },
            };
            List<(long, double)> past = readings.Where(r => r.Item1 <= now).ToList();
            if (past.Count == 0)
            {
                reply["status"] = "нет данных";
                reply["phrase"] = "Нет данных";
                return reply;
            }
            (long ts, double value) = past[past.Count - 1];
            // Rate in mmol/L per minute between the last two readings.
            double rate = 0;
            if (past.Count > 1 && past[past.Count - 2].Item1 < ts)
                rate = (value - past[past.Count - 2].Item2) / ((ts - past[past.Count - 2].Item1) / 60.0);
            (string trend, string arrow) = rate <= -0.17 ? ("быстро падает", "↓↓")
                : rate <= -0.06 ? ("падает", "↓")
                : rate >= 0.17 ? ("быстро растёт", "↑↑")
                : rate >= 0.06 ? ("растёт", "↑")
                : ("стабильно", "→");
            long age = (now - ts) / 60;
            string status = now - ts > 15 * 60 ? "нет данных"
                : value < 3.0 ? "срочно низкий"
                : value < low ? "низкий"
                : value > 13.9 ? "очень высокий"
                : value > high ? "высокий"
                : "норма";
            string text = value.ToString("0.0", CultureInfo.InvariantCulture).Replace(".", ",");
            long midnight = new DateTimeOffset(DateTime.Today).ToUnixTimeSeconds();
            reply["ts"] = ts;
            reply["value"] = value;
            reply["status"] = status;
            reply["trend"] = trend;
            reply["arrow"] = arrow;
            reply["phrase"] = string.Format("Сахар {0} ммоль/л, {1}, {2} мин назад", text, trend, age);
            reply["short"] = string.Format("{0} {1} {2} мин", text, arrow, age);
            if (past.Any(r => r.Item1 >= midnight))
                reply["day_max"] = past.Where(r => r.Item1 >= midnight).Max(r => r.Item2);
            return reply;
        }

        private static List<Dictionary<string, object>> Accounts()
        {
            Dictionary<string, object> root = new JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(File.ReadAllText(dataPath));
            return ((IEnumerable)root["accounts"]).Cast<Dictionary<string, object>>().ToList();
        }

        /// <summary>The account's readings in time order, relative times turned into unix seconds.</summary>
        private static List<(long, double)> Readings(Dictionary<string, object> account, long now)
        {
            object raw;
            if (!account.TryGetValue("readings", out raw) || raw == null)
                return new List<(long, double)>();
            return ((IEnumerable)raw).Cast<IList>()
                .Select(p => (Convert.ToInt64(p[0]), Num(p[1])))
                .Select(r => (r.Item1 <= 0 ? now + r.Item1 : r.Item1, r.Item2))
                .OrderBy(r => r.Item1).ToList();
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";
        }

        private static double Num(object v)
        {
            return Convert.ToDouble(v, CultureInfo.InvariantCulture);
        }
    }
}
