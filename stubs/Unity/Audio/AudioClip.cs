// Stand-in for UnityEngine.AudioClip: name, length and a real sample buffer (Create/SetData); also
// constructible from JSON placeholders such as {"name":"Click","length":0.4}.
using Newtonsoft.Json;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        [JsonProperty("length")] float _length;
        [JsonProperty("frequency")] int _frequency = 44100;
        [JsonProperty("channels")] int _channels = 1;
        float[] _data;

        public AudioClip() { }

        [JsonIgnore] public float length => _data != null && _frequency > 0 && _channels > 0 ? samples / (float)_frequency : _length;
        [JsonIgnore] public int samples => _data != null ? _data.Length / Mathf.Max(1, _channels) : (int)(_length * _frequency);
        [JsonIgnore] public int frequency => _frequency;
        [JsonIgnore] public int channels => _channels;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // Unity throws on zero or negative channels, frequency or length; this stub clamps
            // them instead. The stream flag is never read.
            var c = new AudioClip { name = name, _channels = Mathf.Max(1, channels), _frequency = Mathf.Max(1, frequency) };
            c._data = new float[Mathf.Max(0, lengthSamples) * c._channels];
            return c;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null) return false;
            if (_data == null) _data = new float[samples * _channels];
            int start = offsetSamples * _channels;
            for (int i = 0; i < data.Length && start + i < _data.Length; i++) _data[start + i] = data[i];
            return true;
        }
    }
}
