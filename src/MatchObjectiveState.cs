/// <summary>Where one match objective stands: still open, met, or missed for good.</summary>
public enum MatchObjectiveState
{
    Open,
    Done,
    Failed,
}
