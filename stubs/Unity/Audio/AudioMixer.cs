// Stand-in for UnityEngine.Audio (AudioMixer, AudioMixerGroup): exposed parameters held as values.
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public partial class AudioMixer : Object
    {
        readonly Dictionary<string, float> _values = new Dictionary<string, float>();
        public bool SetFloat(string name, float value) { _values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _values.TryGetValue(name, out value);
    }

    public partial class AudioMixerGroup : Object
    {
    }
}
