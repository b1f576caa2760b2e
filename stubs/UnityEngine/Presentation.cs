// Stand-in for what Unity shows and plays (UnityEngine, TMPro): Camera, RectTransform,
// CanvasGroup, IMGUI recording (GUI, GUILayout), audio state (AudioSource, AudioClip,
// AudioListener), ParticleSystem counts, and TextMesh Pro texts. Nothing is drawn or heard.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// GUILayout calls add to EngineHost's list of controls and read its pending click and text.
    /// AudioSource and ParticleSystem keep only state, which their Tick methods advance.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>The first enabled Camera whose GameObject is tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera c in EngineHost.Live<Camera>())
                {
                    if (c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        internal void CopyRect(RectTransform other)
        {
            sizeDelta = other.sizeDelta;
            anchoredPosition = other.anchoredPosition;
        }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public class GUIStyle
    {
        public string name;
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle { name = "box" };
    }

    public static class GUI
    {
        static readonly GUISkin defaultSkin = new GUISkin();

        public static bool enabled { get; set; } = true;
        public static GUISkin skin => defaultSkin;
    }

    /// <summary>Records each control drawn; a button is pressed by the host clicking its text.</summary>
    public static class GUILayout
    {
        static void Record(string kind, string text) =>
            EngineHost.drawingControls.Add(new EngineHost.Control { Kind = kind, Text = text, Enabled = GUI.enabled });

        /// <summary>
        /// This stub's body is empty, so no area is begun, and controls are recorded the same
        /// inside or outside one.
        /// </summary>
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }

        public static void Label(string text) => Record("Label", text);

        public static bool Button(string text)
        {
            Record("Button", text);
            return GUI.enabled && EngineHost.pendingClick == text;
        }

        public static string TextField(string text)
        {
            if (EngineHost.pendingText != null && GUI.enabled)
            {
                text = EngineHost.pendingText;
                EngineHost.pendingText = null;
            }
            Record("TextField", text);
            return text;
        }
    }

    public class AudioClip : Object
    {
        /// <summary>
        /// This stub never sets the length, so it stays 0 and a non-looping source stops on its
        /// first Tick after Play, whatever the clip. Unity reports the clip's real duration.
        /// </summary>
        public float length { get; private set; }
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float dopplerLevel = 1f;

        float playedFor;

        public bool isPlaying { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
            playedFor = 0f;
        }

        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            if (oneShot == null) return;
            EngineHost.Sounds.Add(new EngineHost.Sound { Clip = oneShot, Position = transform.position, Volume = volume * volumeScale });
        }

        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume)
        {
            if (clip == null) return;
            EngineHost.Sounds.Add(new EngineHost.Sound { Clip = clip, Position = position, Volume = volume });
        }

        internal void Tick(float dt)
        {
            if (!isPlaying || loop || AudioListener.pause) return;
            playedFor += dt;
            if (playedFor >= clip.length) isPlaying = false;
        }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public struct MinMaxCurve
    {
        public float constant;
        public MinMaxCurve(float constant) { this.constant = constant; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    /// <summary>Counts the particles emitted and lets each live for the main module's start lifetime.</summary>
    public class ParticleSystem : Component
    {
        [SerializeField] internal ParticleSystemSimulationSpace simulationSpace;
        [SerializeField] internal float startLifetime = 1f;
        [SerializeField] internal bool emissionEnabled = true;
        [SerializeField] internal float rateOverTime = 10f;
        [SerializeField] internal float rateOverDistance;
        [SerializeField] internal bool trailsEnabled;
        [SerializeField] internal bool trailsWorldSpace;

        readonly List<float> ages = new List<float>();

        public bool isPlaying { get; private set; }
        public int particleCount => ages.Count;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public TrailModule trails => new TrailModule(this);

        /// <summary>
        /// This stub ignores withChildren and emits nothing over time, so particles appear only
        /// through Emit. Unity also plays child systems and emits at rateOverTime while playing.
        /// </summary>
        public void Play(bool withChildren) => isPlaying = true;

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) ages.Add(0f);
        }

        internal void Tick(float dt)
        {
            for (int i = 0; i < ages.Count; i++) ages[i] += dt;
            ages.RemoveAll(a => a >= startLifetime);
        }

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => system.simulationSpace;
                set => system.simulationSpace = value;
            }

            public MinMaxCurve startLifetime
            {
                get => system.startLifetime;
                set => system.startLifetime = value.constant;
            }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }

            public bool enabled
            {
                get => system.emissionEnabled;
                set => system.emissionEnabled = value;
            }

            public MinMaxCurve rateOverTime
            {
                get => system.rateOverTime;
                set => system.rateOverTime = value.constant;
            }

            public MinMaxCurve rateOverDistance
            {
                get => system.rateOverDistance;
                set => system.rateOverDistance = value.constant;
            }
        }

        public struct TrailModule
        {
            readonly ParticleSystem system;
            internal TrailModule(ParticleSystem system) { this.system = system; }

            public bool enabled
            {
                get => system.trailsEnabled;
                set => system.trailsEnabled = value;
            }

            public bool worldSpace
            {
                get => system.trailsWorldSpace;
                set => system.trailsWorldSpace = value;
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_Text : Behaviour
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TextMeshPro : TMP_Text { }
}
