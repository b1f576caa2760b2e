// Stand-in for Unity's Animator (UnityEngine): a controller lists its parameters and, per trigger,
// a clip with a length and its animation events. SetTrigger plays that clip; each event calls the
// named method on the Animator's GameObject, as SendMessage does. A parameter the controller
// lacks is ignored with a warning.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }

    public struct AnimationEvent
    {
        public float time;
        public string functionName;
    }

    public class AnimationClip : Object
    {
        public float length;
        public AnimationEvent[] events = new AnimationEvent[0];
    }

    /// <summary>What the host builds in place of an Animator Controller asset.</summary>
    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimatorControllerParameter> parameters = new List<AnimatorControllerParameter>();
        internal readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();

        public RuntimeAnimatorController Float(string parameter)
        {
            parameters.Add(new AnimatorControllerParameter { name = parameter, type = AnimatorControllerParameterType.Float });
            return this;
        }

        /// <summary>A trigger and the clip it plays: its length and (time, method) events.</summary>
        public RuntimeAnimatorController Trigger(string trigger, float length, params (float time, string method)[] events)
        {
            parameters.Add(new AnimatorControllerParameter { name = trigger, type = AnimatorControllerParameterType.Trigger });
            clips[trigger] = new AnimationClip
            {
                name = trigger,
                length = length,
                events = events.Select(e => new AnimationEvent { time = e.time, functionName = e.method }).ToArray(),
            };
            return this;
        }
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController;
        public bool applyRootMotion;
        public float speed = 1f;

        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        AnimationClip playing;
        float clipTime;

        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0];

        /// <summary>The clip now playing, or null when idle.</summary>

        bool Has(string parameter, AnimatorControllerParameterType type)
        {
            if (runtimeAnimatorController != null &&
                runtimeAnimatorController.parameters.Any(p => p.name == parameter && p.type == type)) return true;
            Debug.LogWarning("Parameter '" + parameter + "' does not exist.");
            return false;
        }

        public void SetTrigger(string parameter)
        {
            if (!Has(parameter, AnimatorControllerParameterType.Trigger)) return;
            if (runtimeAnimatorController.clips.TryGetValue(parameter, out AnimationClip clip))
            {
                // Events fire from the next animator update on, one at time 0 included.
                playing = clip;
                clipTime = -1e-6f;
            }
        }

        public void ResetTrigger(string parameter) => Has(parameter, AnimatorControllerParameterType.Trigger);

        public void SetFloat(string parameter, float value)
        {
            if (Has(parameter, AnimatorControllerParameterType.Float)) floats[parameter] = value;
        }

        public void SetFloat(string parameter, float value, float dampTime, float deltaTime)
        {
            if (!Has(parameter, AnimatorControllerParameterType.Float)) return;
            floats.TryGetValue(parameter, out float current);
            floats[parameter] = dampTime <= 0f ? value : Mathf.Lerp(current, value, deltaTime / dampTime);
        }

        public float GetFloat(string parameter) => floats.TryGetValue(parameter, out float v) ? v : 0f;

        internal void Tick(float dt)
        {
            if (playing == null) return;
            float before = clipTime;
            clipTime += dt * speed;
            FireEvents(before, clipTime);
            if (playing != null && clipTime >= playing.length && before < playing.length) playing = null;
        }

        void FireEvents(float from, float to)
        {
            AnimationClip clip = playing;
            foreach (AnimationEvent e in clip.events)
            {
                if (e.time > from && e.time <= to)
                {
                    gameObject.SendMessage(e.functionName, null, SendMessageOptions.RequireReceiver);
                    // A receiver may start another clip or destroy the unit; this clip is then over.
                    if (playing != clip || destroyed) return;
                }
            }
        }
    }
}
