namespace TELVOVIO.Feedbacks
{
    /// <summary>How a channel is named: by number, or by a JuiceChannel asset.</summary>
    public enum JuiceChannelModes
    {
        Int,
        JuiceChannel,
    }
}
