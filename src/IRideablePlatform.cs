/// <summary>A moving platform the runner can ride: lifts, drones, the helicopter.</summary>
public interface IRideablePlatform
{
    /// <summary>True while the local runner is on board.</summary>
    bool IsPlayerAboard { get; }
}
