using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// The UDP receiver on TikTokSystems. Asks the live-event relay for one username's live events and
/// hands each received gift, like, follow and share to the game in the frame loop.
/// </summary>
public class TikTokLiveFeed : MonoBehaviour
{
    [Header("Relay")]
    [Tooltip("Address of the live-event relay.")]
    public string relayHost = "127.0.0.1";
    public int relayPort = 5090;

    [Header("Live")]
    [Tooltip("The username whose live events are received. Set by Connect.")]
    public string tikTokUsername;

    /// <summary>
    /// True once the relay has confirmed the connect, false again after Disconnect.
    /// </summary>
    public bool IsConnected { get; private set; }

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

    private UdpClient udp;
    /// <summary>
    /// Filled by the receive thread and emptied in Update. Disconnect starts a new queue, so
    /// datagrams of an earlier connection are never handed on.
    /// </summary>
    private ConcurrentQueue<string> received = new ConcurrentQueue<string>();

    public void Connect(string username)
    {
        Disconnect();

        tikTokUsername = username;
        udp = new UdpClient(0);
        UdpClient client = udp;
        ConcurrentQueue<string> queue = received;
        Task.Run(() => Receive(client, queue));

        Send(new { type = "connect", username });
        Debug.Log("[LIVE] Connecting to @" + username + " through the relay at " + relayHost + ":" + relayPort);
    }

    public void Disconnect()
    {
        if (udp == null) return;

        Send(new { type = "disconnect" });
        udp.Close();
        udp = null;
        received = new ConcurrentQueue<string>();
        IsConnected = false;
        Debug.Log("[LIVE] Disconnected from @" + tikTokUsername);
    }

    private void OnDestroy()
    {
        Disconnect();
    }

    private void Send(object message)
    {
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(message);
        udp.Send(data, data.Length, relayHost, relayPort);
    }

    private static void Receive(UdpClient client, ConcurrentQueue<string> queue)
    {
        try
        {
            System.Net.IPEndPoint from = null;
            while (true)
            {
                queue.Enqueue(Encoding.UTF8.GetString(client.Receive(ref from)));
            }
        }
        catch (System.Exception)
        {
            // The client was closed by Disconnect.
        }
    }

    private void Update()
    {
        while (received.TryDequeue(out string datagram))
        {
            LiveEvent e = JsonSerializer.Deserialize<LiveEvent>(datagram, Json);
            switch (e.type)
            {
                case "connected":
                    IsConnected = true;
                    Debug.Log("[LIVE] Live: @" + tikTokUsername);
                    break;

                case "gift":
                    // One bonus unit per repeat; analytics records the gift once with its count and unit type.
                    string unitType = null;
                    if (GiftInteractionManager.Instance != null)
                    {
                        for (int i = 0; i < e.repeatCount; i++)
                            unitType = GiftInteractionManager.Instance.OnGift(e.giftName, e.coinValue, e.team).ToString();
                    }
                    BattleAnalyticsManager.ReportGift(e.giftName, e.repeatCount, e.coinValue, e.team, unitType,
                        GiftInteractionManager.Instance != null && (e.team == "Blue" || e.team == "Red"));
                    break;

                case "like":
                    BattleAnalyticsManager.ReportLikes(e.count);
                    if (RocketTurretEventManager.Instance != null)
                        RocketTurretEventManager.Instance.AddLikes(e.count);
                    break;

                case "follow":
                    BattleAnalyticsManager.ReportFollow(e.name, 1);
                    if (RocketTurretEventManager.Instance != null)
                        RocketTurretEventManager.Instance.OnNewFollower(e.name);
                    break;

                case "share":
                    BattleAnalyticsManager.ReportShare();
                    break;
            }
        }
    }

    private class LiveEvent
    {
        public string type;
        public string giftName;
        public int coinValue;
        public int repeatCount;
        public string team;
        public int count;
        public string name;
    }
}
