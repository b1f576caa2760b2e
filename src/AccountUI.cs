/*
 * Drives the sign-in and live-connect flow with an on-screen immediate-mode panel, updated only by
 * events that the account object raises. OnEnable and OnDisable add and remove the same five
 * handlers. The handlers set the shown status, the device code, and the failed and subscription
 * flags. OnGUI redraws from those fields each frame and picks one of three states: not signed in,
 * connected to the live feed, or signed in and waiting for a username. After sign-in the listed
 * behaviours are enabled, and a username taken from the text field is passed to ConnectTikTok. The
 * static launchedUsername causes a later sign-in to reconnect without user input.
 */
using UnityEngine;

/// Small in-game UI: sign in (device code flow) then connect a TikTok username.
/// Uses IMGUI so it works on every render pipeline with no UI canvas setup.
public class AccountUI : MonoBehaviour
{
    /// <summary>
    /// Must be assigned before this component is enabled, because OnEnable dereferences it to
    /// subscribe.
    /// </summary>
    public GolemBrawlAccount account;
    public TikTokLiveFeed feed;

    [Tooltip("Disabled in the scene, enabled once the player is signed in. Put the battle spawner here.")]
    public Behaviour[] enableAfterSignIn;

    string status = "Signing in…";
    string code, url;
    bool failed;
    bool needsSubscription;
    string liveInput = "";
    /// <summary>
    /// Static, so it is shared by every instance and survives this component being destroyed. Once
    /// set, the next OnSignedIn reconnects with it; Disconnect and subscription expiry clear it.
    /// </summary>
    static string launchedUsername;

    void OnEnable()
    {
        account.OnDeviceCodeReady += OnCode;
        account.OnSignInFailed += OnFailed;
        account.OnProfileLoaded += OnSignedIn;
        account.OnSubscriptionRequired += OnSubscriptionRequired;
        account.OnSubscriptionExpired += OnSubscriptionExpired;
    }

    void OnDisable()
    {
        account.OnDeviceCodeReady -= OnCode;
        account.OnSignInFailed -= OnFailed;
        account.OnProfileLoaded -= OnSignedIn;
        account.OnSubscriptionRequired -= OnSubscriptionRequired;
        account.OnSubscriptionExpired -= OnSubscriptionExpired;
    }

    void OnSubscriptionRequired()
    {
        needsSubscription = true;
    }

    /// <summary>
    /// Sets failed and clears code so OnGUI falls through to the retry branch with the plan button.
    /// It also turns off the behaviours that sign-in enabled.
    /// </summary>
    void OnSubscriptionExpired()
    {
        needsSubscription = true;
        failed = true;
        status = "Your subscription ended — you've been signed out.";
        launchedUsername = null;
        code = null;

        foreach (Behaviour b in enableAfterSignIn)
        {
            if (b != null) b.enabled = false;
        }
    }

    void OnCode(string userCode, string verifyUrl)
    {
        code = userCode;
        url = verifyUrl;
        status = "Finish signing in in your browser.";
    }

    void OnFailed(string message) { status = message; failed = true; code = null; }

    /// <summary>
    /// A username from an earlier launch takes priority and is reconnected at once. Otherwise the
    /// profile name is prefilled only into an empty field, so text the player already typed is
    /// kept.
    /// </summary>
    void OnSignedIn(string tikTokUsername)
    {
        code = null;
        foreach (Behaviour b in enableAfterSignIn)
        {
            if (b != null) b.enabled = true;
        }

        if (launchedUsername != null)
        {
            liveInput = "@" + launchedUsername;
            account.ConnectTikTok(launchedUsername);
        }
        else if (string.IsNullOrEmpty(liveInput) && tikTokUsername != null)
        {
            liveInput = "@" + tikTokUsername;
        }
    }

    static string ExtractUsername(string input)
    {
        // A null input becomes an empty string, which makes the launch button disabled.
        input = (input ?? "").Trim();

        // Accept a full tiktok.com/@user/live URL or just a username/@username.
        var match = System.Text.RegularExpressions.Regex.Match(
            input, @"tiktok\.com/@([^/?\s]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // Example: " tiktok.com/@some_user/live " is trimmed, and the group stops at the slash,
        // giving "some_user". "@@name" has no match, so every leading @ is stripped, giving
        // "name".
        return (match.Success ? match.Groups[1].Value : input.TrimStart('@')).Trim();
    }

    void OnGUI()
    {
        GUILayout.BeginArea(new Rect(10, 10, 460, 220), GUI.skin.box);
        if (!account.IsSignedIn)
        {
            GUILayout.Label(status);
            // The code is shown only while it is set. Sign-in, failure and expiry clear it, so the
            // failed branch becomes reachable.
            if (code != null)
            {
                GUILayout.Label("Code: " + code);
                if (GUILayout.Button("Open " + url)) Application.OpenURL(url);
            }
            else if (failed)
            {
                // Appears only after a subscription-required or subscription-expired event, and
                // sits alongside the retry button.
                if (needsSubscription && GUILayout.Button("Pick a plan (opens browser)"))
                    Application.OpenURL(account.websiteUrl + "/#pricing");

                if (GUILayout.Button("Retry sign-in"))
                {
                    // The flags are reset before SignIn so the panel shows the waiting status
                    // until the next event arrives.
                    failed = false;
                    needsSubscription = false;
                    status = "Signing in…";
                    account.SignIn();
                }
            }
        }
        else if (feed != null && feed.IsConnected)
        {
            GUILayout.Label("Live: @" + feed.tikTokUsername);
            if (GUILayout.Button("Disconnect"))
            {
                launchedUsername = null;
                feed.Disconnect();
            }
        }
        else
        {
            GUILayout.Label("Signed in. TikTok live URL or @username:");
            liveInput = GUILayout.TextField(liveInput);

            string username = ExtractUsername(liveInput);
            GUI.enabled = username.Length > 0;
            // After a launch attempt the label changes, and pressing the button again re-sends the
            // same request.
            if (GUILayout.Button(launchedUsername != null ? "Connecting… (retry)" : "Launch on TikTok Live"))
            {
                launchedUsername = username;
                account.ConnectTikTok(username);
            }
            GUI.enabled = true;
        }
        GUILayout.EndArea();
    }
}
