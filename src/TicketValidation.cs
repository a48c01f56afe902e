using System;

/// <summary>
/// The Nakama server's answer to a game server's ticket check, as JSON. Field
/// names are the wire names.
/// </summary>
[Serializable]
public class TicketValidation
{
    public bool ok;
    public string user_id;
    public string username;
    public string match_id;
    public string mode;
    public string scene;
    public int team;
    public int slot;
}
