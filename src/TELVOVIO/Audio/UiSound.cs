namespace TELVOVIO.Audio
{
    /// <summary>The interface's sounds, looked up in the AudioLibrary. Click is the default.</summary>
    public enum UiSound
    {
        Click = 0,
        Hover,
        Toggle,
        Slider,
        Success,
        Error,
        Back,
    }
}
