namespace TELVOVIO.Audio
{
    /// <summary>The mix bus a source plays on; AudioSettings.Gain gives each its volume.</summary>
    public enum AudioChannel
    {
        Music,
        Ambience,
        Sfx,
        Ui,
        Footsteps,
        Voice,
    }
}
