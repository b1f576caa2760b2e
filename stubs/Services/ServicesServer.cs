// Stands in for the two outside services the game talks to, on loopback only:
// - the account website: its device code sign-in API, the verification page (opening it in a
//   browser confirms the pending code), the home page with the plans section, and the profile
//   (TikTok username and whether the subscription is active);
// - the live-event relay: a UDP service that confirms a live feed's connect and sends it the
//   gifts, likes, follows and shares of that live.
// The subscription is not active unless a test's own call to SetSubscriptionActive makes it so.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Services
{
    /// <summary>
    /// The account website (HTTP, JSON) and the live-event relay (UDP, one JSON object per
    /// datagram). Start and Stop can be called again; codes, tokens, the subscription and the
    /// connected feeds are kept across a restart.
    /// </summary>
    public sealed class ServicesServer : IDisposable
    {
        public const int DefaultWebsitePort = 5080;
        public const int DefaultRelayPort = 5090;

        private const string CodeLetters = "BCDFGHJKLMNPQRSTVWXZ";

        private readonly object gate = new object();
        private readonly Dictionary<string, PendingCode> codes = new Dictionary<string, PendingCode>();
        private readonly HashSet<string> tokens = new HashSet<string>();
        private readonly Dictionary<IPEndPoint, string> feeds = new Dictionary<IPEndPoint, string>();
        private bool subscriptionActive;
        private HttpListener website;
        private UdpClient relay;

        /// <summary>
        /// A port of 0 picks a free loopback port.
        /// </summary>
        public ServicesServer(int websitePort = DefaultWebsitePort, int relayPort = DefaultRelayPort)
        {
            WebsitePort = websitePort != 0 ? websitePort : FreeTcpPort();
            RelayPort = relayPort != 0 ? relayPort : FreeUdpPort();
        }

        public int WebsitePort { get; }
        public int RelayPort { get; }
        public string WebsiteUrl { get { return "http://127.0.0.1:" + WebsitePort; } }

        /// <summary>
        /// Where the server prints what it does; null is silent.
        /// </summary>
        public TextWriter Log { get; set; } = Console.Out;

        /// <summary>
        /// How long a device code can be confirmed and polled before it expires.
        /// </summary>
        public TimeSpan CodeLifetime { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>
        /// The TikTok username in the profile; null means none is linked.
        /// </summary>
        public string TikTokUsername { get; set; }

        /// <summary>
        /// The usernames of the live feeds connected to the relay.
        /// </summary>
        public IReadOnlyList<string> ConnectedUsernames
        {
            get { lock (gate) return new List<string>(feeds.Values); }
        }

        /// <summary>
        /// For tests only: makes the subscription active, or ends it.
        /// </summary>
        public void SetSubscriptionActive(bool active)
        {
            lock (gate) subscriptionActive = active;
            Print("subscription is now " + (active ? "active" : "not active"));
        }

        public void Start()
        {
            website = new HttpListener();
            website.Prefixes.Add(WebsiteUrl + "/");
            website.Start();
            relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, RelayPort));

            HttpListener listener = website;
            UdpClient socket = relay;
            Task.Run(() => ServeWebsite(listener));
            Task.Run(() => ServeRelay(socket));
            Print("website at " + WebsiteUrl + "/, relay at udp 127.0.0.1:" + RelayPort);
        }

        public void Stop()
        {
            if (website == null) return;

            HttpListener listener = website;
            UdpClient socket = relay;
            website = null;
            relay = null;
            listener.Close();
            socket.Close();
            Print("website and relay stopped");
        }

        public void Dispose()
        {
            Stop();
        }

        public void SendGift(string giftName, int coinValue, int repeatCount, string team)
        {
            SendToFeeds("gift " + giftName + " (" + coinValue + " coins x" + repeatCount + ", " + team + ")",
                new { type = "gift", giftName, coinValue, repeatCount, team });
        }

        public void SendLikes(int count)
        {
            SendToFeeds(count + " likes", new { type = "like", count });
        }

        public void SendFollow(string name)
        {
            SendToFeeds("follow from " + name, new { type = "follow", name });
        }

        public void SendShare(string name)
        {
            SendToFeeds("share from " + name, new { type = "share", name });
        }

        // ---------------------------------------------------------------- website

        private void ServeWebsite(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // Stopped.
                }

                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Print("website could not answer " + context.Request.Url + ": " + e.Message);
                    try
                    {
                        ReplyJson(context, 400, new { error = "bad request" });
                    }
                    catch (Exception)
                    {
                        // The response was already sent.
                    }
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string route = request.HttpMethod + " " + request.Url.AbsolutePath;

            lock (gate)
            {
                switch (route)
                {
                    case "GET /":
                        Reply(context, 200, "text/html", HomePage());
                        break;
                    case "POST /api/device/code":
                        IssueCode(context);
                        break;
                    case "GET /device":
                        ConfirmCode(context, request.QueryString["code"]);
                        break;
                    case "POST /api/device/token":
                        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                        {
                            string body = reader.ReadToEnd();
                            PollToken(context, JsonDocument.Parse(body).RootElement.GetProperty("deviceCode").GetString());
                        }
                        break;
                    case "GET /api/profile":
                        Profile(context, request.Headers["Authorization"]);
                        break;
                    default:
                        ReplyJson(context, 404, new { error = "not found" });
                        break;
                }
            }
        }

        private void IssueCode(HttpListenerContext context)
        {
            string deviceCode = Guid.NewGuid().ToString("N");
            var userCode = new StringBuilder();
            for (int i = 0; i < 8; i++)
            {
                if (i == 4) userCode.Append('-');
                userCode.Append(CodeLetters[RandomNumberGenerator.GetInt32(CodeLetters.Length)]);
            }

            var code = new PendingCode { userCode = userCode.ToString(), expires = DateTime.UtcNow + CodeLifetime };
            codes[deviceCode] = code;
            string verificationUrl = WebsiteUrl + "/device?code=" + code.userCode;
            Print("device code " + code.userCode + " issued; opening " + verificationUrl + " confirms it");
            ReplyJson(context, 200, new { deviceCode, userCode = code.userCode, verificationUrl });
        }

        /// <summary>
        /// What the player's visit to the verification page does: confirms the pending code.
        /// </summary>
        private void ConfirmCode(HttpListenerContext context, string userCode)
        {
            foreach (PendingCode code in codes.Values)
            {
                if (code.userCode == userCode && DateTime.UtcNow <= code.expires)
                {
                    code.confirmed = true;
                    Print("device code " + userCode + " confirmed in the browser");
                    Reply(context, 200, "text/html",
                        "<html><body><h1>Signed in</h1><p>Code " + WebUtility.HtmlEncode(userCode) +
                        " is confirmed. You can go back to the game.</p></body></html>");
                    return;
                }
            }

            Print("verification page opened for unknown or expired code " + userCode);
            Reply(context, 404, "text/html",
                "<html><body><h1>Code not found</h1><p>This code is unknown or has expired. Retry sign-in in the game.</p></body></html>");
        }

        private void PollToken(HttpListenerContext context, string deviceCode)
        {
            if (!codes.TryGetValue(deviceCode, out PendingCode code))
            {
                ReplyJson(context, 200, new { status = "unknown" });
                return;
            }

            if (DateTime.UtcNow > code.expires)
            {
                codes.Remove(deviceCode);
                Print("device code " + code.userCode + " expired");
                ReplyJson(context, 200, new { status = "expired" });
                return;
            }

            if (!code.confirmed)
            {
                ReplyJson(context, 200, new { status = "pending" });
                return;
            }

            codes.Remove(deviceCode);
            string accessToken = Guid.NewGuid().ToString("N");
            tokens.Add(accessToken);
            Print("device code " + code.userCode + " exchanged for a sign-in token");
            ReplyJson(context, 200, new { status = "confirmed", accessToken });
        }

        private void Profile(HttpListenerContext context, string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
            {
                ReplyJson(context, 401, new { error = "not signed in" });
                return;
            }

            Print("profile sent: subscription " + (subscriptionActive ? "active" : "not active") +
                  ", TikTok username " + (TikTokUsername ?? "none"));
            ReplyJson(context, 200, new { tikTokUsername = TikTokUsername, subscriptionActive });
        }

        private string HomePage()
        {
            return "<html><body><h1>Account website (local stand-in)</h1>" +
                   "<section id=\"pricing\"><h2>Plans</h2>" +
                   "<p>This local stand-in sells no plans; the subscription stays inactive here.</p>" +
                   "</section></body></html>";
        }

        private static void ReplyJson(HttpListenerContext context, int status, object body)
        {
            Reply(context, status, "application/json", JsonSerializer.Serialize(body));
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        // ---------------------------------------------------------------- relay

        private void ServeRelay(UdpClient socket)
        {
            while (true)
            {
                IPEndPoint from = null;
                byte[] data = null;
                try
                {
                    data = socket.Receive(ref from);
                }
                catch (Exception)
                {
                    // Closed by Stop, or an error report for an earlier datagram.
                }

                if (relay != socket) return; // Stopped.
                if (data == null) continue;

                try
                {
                    JsonElement message = JsonDocument.Parse(data).RootElement;
                    string type = message.GetProperty("type").GetString();
                    if (type == "connect")
                    {
                        string username = message.GetProperty("username").GetString();
                        lock (gate) feeds[from] = username;
                        Print("live feed at " + from + " connected to @" + username);
                        byte[] reply = JsonSerializer.SerializeToUtf8Bytes(new { type = "connected", username });
                        socket.Send(reply, reply.Length, from);
                    }
                    else if (type == "disconnect")
                    {
                        lock (gate) feeds.Remove(from);
                        Print("live feed at " + from + " disconnected");
                    }
                }
                catch (Exception e)
                {
                    Print("relay ignored a datagram from " + from + ": " + e.Message);
                }
            }
        }

        private void SendToFeeds(string description, object message)
        {
            UdpClient socket = relay;
            if (socket == null)
            {
                Print("relay is stopped; " + description + " not sent");
                return;
            }

            byte[] data = JsonSerializer.SerializeToUtf8Bytes(message);
            List<IPEndPoint> targets;
            lock (gate) targets = new List<IPEndPoint>(feeds.Keys);
            foreach (IPEndPoint target in targets)
            {
                socket.Send(data, data.Length, target);
            }

            Print("sent " + description + " to " + targets.Count + " connected feed(s)");
        }

        // ---------------------------------------------------------------- helpers

        private void Print(string line)
        {
            TextWriter log = Log;
            if (log != null) log.WriteLine("[services] " + line);
        }

        private static int FreeTcpPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static int FreeUdpPort()
        {
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            }
        }

        private class PendingCode
        {
            public string userCode;
            public DateTime expires;
            public bool confirmed;
        }
    }
}
