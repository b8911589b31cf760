// Stand-in for the Unity engine's animation (a plain stand-in, not the engine): clips key local
// rotations of named children; an animator plays one clip state at a time and samples it each frame.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        private readonly Dictionary<string, SortedList<float, Quaternion>> _keys = new Dictionary<string, SortedList<float, Quaternion>>();

        public float length { get; set; } = 1f;

        /// <summary>Host-side: the game's builders key a child's local rotation at a time.</summary>
        public void AddKey(string child, float time, Quaternion localRotation)
        {
            if (!_keys.TryGetValue(child, out var k)) _keys[child] = k = new SortedList<float, Quaternion>();
            k[time] = localRotation;
        }

        /// <summary>Writes the pose at time t onto go's children of the keyed names.</summary>
        public void SampleAnimation(GameObject go, float t)
        {
            t = Mathf.Clamp(t, 0f, length);
            foreach (Transform tr in go.GetComponentsInChildren<Transform>(true))
            {
                if (!_keys.TryGetValue(tr.name, out var k)) continue;
                int i = 0;
                while (i < k.Count - 1 && k.Keys[i + 1] <= t) i++;
                if (i == k.Count - 1 || k.Keys[i] >= t) { tr.localRotation = k.Values[i]; continue; }
                float f = (t - k.Keys[i]) / (k.Keys[i + 1] - k.Keys[i]);
                tr.localRotation = Quaternion.Slerp(k.Values[i], k.Values[i + 1], f);
            }
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public class Animator : Behaviour
    {
        private readonly SortedDictionary<string, object> _params = new SortedDictionary<string, object>();
        private AnimationClip _state;
        private float _time;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;

        /// <summary>For the host's printout: the playing state, its time and the parameters.</summary>
        public string state => _state ? _state.name + " @ " + Num.F(_time) : "";
        public string parameters => string.Join(", ", _params.Select(p => p.Key + "=" + p.Value));

        public static int StringToHash(string name)
        {
            // FNV-1a: any stable hash of the name serves.
            unchecked
            {
                int h = (int)2166136261;
                foreach (char c in name) h = (h ^ c) * 16777619;
                return h;
            }
        }

        public void SetBool(string name, bool v) => _params[name] = v;
        public void SetFloat(string name, float v) => _params[name] = v;

        private AnimationClip Clip(int hash) =>
            runtimeAnimatorController?.animationClips.FirstOrDefault(c => c && StringToHash(c.name) == hash);

        /// <summary>Each clip of the controller is a state on layer 0.</summary>
        public bool HasState(int layer, int hash) => layer == 0 && Clip(hash);

        public void Play(int hash, int layer, float normalizedTime)
        {
            AnimationClip c = Clip(hash);
            if (!c) return;
            _state = c;
            _time = normalizedTime * c.length;
        }

        private void Update()
        {
            // The controller's first clip is the default state.
            if (!_state) _state = runtimeAnimatorController?.animationClips.FirstOrDefault(c => c);
            if (!_state) return;
            _time = Mathf.Repeat(_time + Time.deltaTime * speed, Mathf.Max(0.0001f, _state.length));
            _state.SampleAnimation(gameObject, _time);
        }
    }
}
