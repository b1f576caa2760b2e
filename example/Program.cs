using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using UnityEngine;

/// <summary>
/// Plays the Unity player's part: loads the battle scene and runs its frame loop, paced to the
/// clock. The log is printed as it comes; AccountUI's panel is printed whenever it changes. Typed
/// lines: a button's text clicks that button, "type TEXT" fills the text field, a key's name
/// (P, F8, F9) presses that key. "--seconds N" runs N game seconds unpaced, then exits. "--test NAME"
/// puts that developer test component in BattleSpawner2's place (BattleScene.TestComponent).
/// </summary>
public static class Program
{
    static readonly ConcurrentQueue<string> typedLines = new ConcurrentQueue<string>();
    static readonly HttpClient browser = new HttpClient();
    static string lastPanel = "";
    static volatile bool quitting;

    public static void Main(string[] args)
    {
        int index = Array.IndexOf(args, "--seconds");
        float seconds = index >= 0 ? float.Parse(args[index + 1], System.Globalization.CultureInfo.InvariantCulture) : -1f;
        int test = Array.IndexOf(args, "--test");
        BattleScene.TestComponent = test >= 0 ? args[test + 1] : null;

        EngineHost.PersistentDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BattleExample");
        EngineHost.OpenUrl = Visit;

        // Ctrl+C quits as the player would, so OnApplicationQuit saves the reports.
        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            quitting = true;
        };

        Thread reader = new Thread(ReadLines) { IsBackground = true };
        reader.Start();

        BattleScene.Register();
        EngineHost.LoadScene(BattleScene.Name);

        long frames = seconds >= 0f ? (long)Math.Round(seconds / EngineHost.FrameTime) : long.MaxValue;
        Stopwatch clock = Stopwatch.StartNew();

        for (long frame = 1; frame <= frames && !quitting; frame++)
        {
            while (typedLines.TryDequeue(out string line))
            {
                Apply(line);
            }

            EngineHost.Step();
            PrintPanel();

            if (seconds < 0f)
            {
                // Paced: frame n is not run before n frame times have passed on the clock.
                TimeSpan due = TimeSpan.FromSeconds(frame * (double)EngineHost.FrameTime);
                if (due > clock.Elapsed)
                {
                    Thread.Sleep(due - clock.Elapsed);
                }
            }
        }

        EngineHost.Quit();
    }

    /// <summary>
    /// Console input is read on its own thread and applied on the loop's thread, before a frame.
    /// </summary>
    static void ReadLines()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            typedLines.Enqueue(line.Trim());
        }
    }

    static void Apply(string line)
    {
        if (line.Length == 0)
        {
            return;
        }

        string key = Enum.GetNames<KeyCode>().FirstOrDefault(n => n.Equals(line, StringComparison.OrdinalIgnoreCase));

        if (line.StartsWith("type "))
        {
            EngineHost.TypeText(line.Substring(5));
        }
        else if (key != null)
        {
            EngineHost.PressKey(Enum.Parse<KeyCode>(key));
        }
        else
        {
            EngineHost.Click(line);
        }
    }

    static void PrintPanel()
    {
        string panel = string.Join(Environment.NewLine, EngineHost.Controls.Select(c =>
            c.Kind == "Button" ? "  [" + c.Text + "]" + (c.Enabled ? "" : " (disabled)")
            : c.Kind == "TextField" ? "  text: " + c.Text
            : "  " + c.Text));

        if (panel == lastPanel)
        {
            return;
        }

        lastPanel = panel;
        Console.WriteLine("----- Account panel -----" + Environment.NewLine + panel);
    }

    /// <summary>
    /// Plays the browser: the address is fetched, as a visit would.
    /// </summary>
    static async void Visit(string url)
    {
        Console.WriteLine("[browser] " + url);

        try
        {
            using HttpResponseMessage response = await browser.GetAsync(url).ConfigureAwait(false);
            Console.WriteLine("[browser] " + url + " -> " + (int)response.StatusCode);
        }
        catch (HttpRequestException e)
        {
            Console.WriteLine("[browser] " + url + " -> " + e.Message);
        }
    }
}
