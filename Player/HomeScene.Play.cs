// Builds scene objects as the Unity player would load them; see Scenes.cs.
// The home's play screens: StartGame (Play online, solo practice, avatar, rank and challenge cards),
// ModeSelection (1v1/2v2/5v5), Searching (the queue's seats, status and Cancel; each seat from Seat.uxml)
// and MatchStart (the line-up reveal and countdown once the match is ready).
using UnityEngine;
using UnityEngine.UIElements;

public static partial class HomeScene
{
    static partial void AddPlayScreens(GameObject homeUi)
    {
        AddScreen<StartGameScreen>(homeUi, "StartGame");
        AddScreen<ModeSelectionScreen>(homeUi, "ModeSelection");
        var searching = AddScreen<SearchingScreen>(homeUi, "Searching", showsTopBar: false);
        Serialized.Set(searching, "seatTemplate", VisualTreeAsset.Load("Seat"));
        var matchStart = AddScreen<MatchStartScreen>(homeUi, "MatchStart", showsTopBar: false);
        Serialized.Set(matchStart, "seatTemplate", VisualTreeAsset.Load("MatchStartSeat"));
    }
}
