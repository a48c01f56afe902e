/// <summary>
/// The monthly challenge's run inside a match: off, waiting for the runner at the
/// start marker, timing toward the finish, dodged, or completed.
/// </summary>
public enum ChallengeRunState
{
    Inactive,
    Waiting,
    Started,
    Dodged,
    Completed,
}
