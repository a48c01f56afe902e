using UnityEngine;

/// <summary>One runner's line on the results page - yours and every other runner on the map.</summary>
public class MatchResultRow
{
    /// <summary>The runner's display name</summary>
    public string Name;

    /// <summary>The runner's Nakama id - the report form names them with it.</summary>
    public string UserId;

    /// <summary>Which of the match's teams this runner is in</summary>
    public int Team;

    /// <summary>True for the runner whose device this table belongs to</summary>
    public bool IsLocal;

    /// <summary>Place on the results page, from the top</summary>
    public int Rank;

    /// <summary>The top row, when it is on the winning team.</summary>
    public bool Mvp;

    /// <summary>Metres, null while the runner's position is unknown</summary>
    public float? AltitudeMetres;

    /// <summary>Null where unknown</summary>
    public int? Falls;

    /// <summary>Kept coins - null where unknown</summary>
    public int? Coins;

    /// <summary>Coins that were on the route at all - null where unknown</summary>
    public int? CoinsOnRoute;
}
