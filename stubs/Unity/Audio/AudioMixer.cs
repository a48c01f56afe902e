// Stand-in for the UnityEngine.Audio namespace, which the game's audio manager imports; nothing in it is called.
namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
    }
}
