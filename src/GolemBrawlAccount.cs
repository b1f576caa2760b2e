using System;
using System.Collections;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Signs the player in with the website's device code flow, loads the profile and keeps checking
/// that the subscription is active. Only a profile with an active subscription signs in; once the
/// subscription ends the player is signed out and the live feed disconnected.
/// </summary>
public class GolemBrawlAccount : MonoBehaviour
{
    [Header("Website")]
    [Tooltip("Base address of the account website, without a trailing slash.")]
    public string websiteUrl = "http://127.0.0.1:5080";

    [Tooltip("Seconds a website request may take before it counts as unreachable.")]
    [Min(1f)] public float requestTimeout = 10f;

    [Header("Sign-in")]
    [Tooltip("Real-time seconds between asks whether the code was confirmed in the browser.")]
    [Min(0.1f)] public float pollInterval = 2f;

    [Tooltip("Real-time seconds between subscription checks while signed in.")]
    [Min(1f)] public float subscriptionCheckInterval = 60f;

    [Header("Live")]
    public TikTokLiveFeed feed;

    public event Action<string, string> OnDeviceCodeReady;
    public event Action<string> OnSignInFailed;
    public event Action<string> OnProfileLoaded;
    public event Action OnSubscriptionRequired;
    public event Action OnSubscriptionExpired;

    public bool IsSignedIn { get; private set; }

    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

    private HttpClient http;
    private string accessToken;
    /// <summary>
    /// Static, so the scene reload before the next battle signs in again with this session's token,
    /// without a new code; the subscription is still checked.
    /// </summary>
    private static string sessionToken;
    /// <summary>
    /// Raised by every SignIn and by OnDestroy. Each sign-in checks it after every await and stops
    /// once a newer one has started.
    /// </summary>
    private int signInAttempt;

    private void Start()
    {
        SignIn();
    }

    private void OnDestroy()
    {
        signInAttempt++;
    }

    /// <summary>
    /// Starts a new sign-in; one still running stops. Ends in OnProfileLoaded with an active
    /// subscription, otherwise in OnSignInFailed.
    /// </summary>
    public async void SignIn()
    {
        int attempt = ++signInAttempt;
        IsSignedIn = false;
        accessToken = sessionToken;
        if (http == null)
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(requestTimeout) };

        ProfileReply profile = null;
        try
        {
            if (accessToken != null)
            {
                // A token the website no longer knows (it was restarted) asks for a new code.
                try
                {
                    profile = await Send<ProfileReply>(HttpMethod.Get, "/api/profile", null);
                }
                catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Unauthorized)
                {
                    accessToken = null;
                }
                if (attempt != signInAttempt) return;
            }

            if (accessToken == null)
            {
                DeviceCodeReply device = await Send<DeviceCodeReply>(HttpMethod.Post, "/api/device/code", null);
                if (attempt != signInAttempt) return;
                OnDeviceCodeReady?.Invoke(device.userCode, device.verificationUrl);

                // Polls until the code is confirmed in the browser, expires or a newer sign-in starts.
                TokenReply token;
                do
                {
                    await WaitRealtime(pollInterval);
                    token = await Send<TokenReply>(HttpMethod.Post, "/api/device/token", new { device.deviceCode });
                    if (attempt != signInAttempt) return;
                }
                while (token.status == "pending");

                if (token.status != "confirmed")
                {
                    OnSignInFailed?.Invoke(token.status == "expired"
                        ? "The sign-in code expired. Retry sign-in."
                        : "Sign-in failed: the website answered \"" + token.status + "\".");
                    return;
                }

                accessToken = token.accessToken;
                profile = await Send<ProfileReply>(HttpMethod.Get, "/api/profile", null);
                if (attempt != signInAttempt) return;
            }
        }
        catch (Exception e) when (IsWebsiteError(e))
        {
            sessionToken = null;
            if (attempt == signInAttempt)
                OnSignInFailed?.Invoke("Can't reach the website at " + websiteUrl + ": " + e.Message);
            return;
        }

        if (!profile.subscriptionActive)
        {
            accessToken = sessionToken = null;
            OnSubscriptionRequired?.Invoke();
            OnSignInFailed?.Invoke("This account has no active subscription. Pick a plan, then retry sign-in.");
            return;
        }

        sessionToken = accessToken;
        IsSignedIn = true;
        Debug.Log("[ACCOUNT] Signed in with an active subscription.");
        OnProfileLoaded?.Invoke(profile.tikTokUsername);
        KeepCheckingSubscription(attempt);
    }

    public void ConnectTikTok(string username)
    {
        if (IsSignedIn)
            feed.Connect(username);
    }

    /// <summary>
    /// Asks for the profile every subscriptionCheckInterval while signed in. A failed request is
    /// tried again at the next interval; only a profile without an active subscription signs out.
    /// </summary>
    private async void KeepCheckingSubscription(int attempt)
    {
        while (true)
        {
            await WaitRealtime(subscriptionCheckInterval);
            if (attempt != signInAttempt) return;

            ProfileReply profile = null;
            try
            {
                profile = await Send<ProfileReply>(HttpMethod.Get, "/api/profile", null);
            }
            catch (Exception e) when (IsWebsiteError(e))
            {
                Debug.LogWarning("[ACCOUNT] Subscription check failed, trying again later: " + e.Message);
            }

            if (attempt != signInAttempt) return;
            if (profile != null && !profile.subscriptionActive) break;
        }

        signInAttempt++;
        IsSignedIn = false;
        accessToken = sessionToken = null;
        if (feed != null)
            feed.Disconnect();
        Debug.Log("[ACCOUNT] Subscription ended; signed out.");
        OnSubscriptionExpired?.Invoke();
    }

    private async Task<T> Send<T>(HttpMethod method, string path, object body)
    {
        var request = new HttpRequestMessage(method, websiteUrl + path);
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        if (accessToken != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using (HttpResponseMessage response = await http.SendAsync(request))
        {
            response.EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(), Json);
        }
    }

    private static bool IsWebsiteError(Exception e)
    {
        // Unreachable or failing website, a timeout (TaskCanceledException), or an answer that is
        // not the expected JSON.
        return e is HttpRequestException || e is TaskCanceledException || e is JsonException;
    }

    /// <summary>
    /// Waits on the frame loop's real-time clock, so polling follows the game's frames.
    /// </summary>
    private Task WaitRealtime(float seconds)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        StartCoroutine(CompleteAfter(seconds, done));
        return done.Task;
    }

    private IEnumerator CompleteAfter(float seconds, TaskCompletionSource<bool> done)
    {
        yield return new WaitForSecondsRealtime(seconds);
        done.SetResult(true);
    }

    private class DeviceCodeReply
    {
        public string deviceCode;
        public string userCode;
        public string verificationUrl;
    }

    private class TokenReply
    {
        public string status;
        public string accessToken;
    }

    private class ProfileReply
    {
        public string tikTokUsername;
        public bool subscriptionActive;
    }
}
