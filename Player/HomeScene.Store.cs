// Builds scene objects as the Unity player would load them; see Scenes.cs.
// "Home", store and progression part: the shop, the coin and jewel stores, the premium pass, the monthly
// challenge, friends, blocked players, match history and the leaderboard screens, the daily-login and
// free-jewels popups — children of HomeUI named as the code looks them up, each made from its own view
// (Assets/UI/<Name>.uxml). The leaderboard is a uGUI panel: the stage's "Leaderboard" shot, switched on
// while that screen is up. The legacy uGUI store (StoreScreen) is a prefab nothing in the Home scene opens.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UIElements;
using Toggle = UnityEngine.UI.Toggle;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

public static partial class HomeScene
{
    static partial void AddStoreScreens(GameObject homeUi)
    {
        var shop = AddScreen<ShopScreen>(homeUi, "Shop");
        Serialized.Set(shop, "cardTemplate", VisualTreeAsset.Load("ShopCard"));
        var coins = AddScreen<CoinStoreScreen>(homeUi, "CoinStore", "CurrencyStore");
        Serialized.Set(coins, "cardTemplate", VisualTreeAsset.Load("CurrencyPackCard"));
        var jewels = AddScreen<JewelStoreScreen>(homeUi, "JewelStore", "CurrencyStore");
        Serialized.Set(jewels, "cardTemplate", VisualTreeAsset.Load("CurrencyPackCard"));
        AddScreen<SeasonPassScreen>(homeUi, "SeasonPass");
        AddScreen<ChallengesScreen>(homeUi, "Challenges");
        var friends = AddScreen<FriendsScreen>(homeUi, "Friends");
        Serialized.Set(friends, "rowTemplate", VisualTreeAsset.Load("FriendRow"));
        var blocked = AddScreen<BlockedPlayersScreen>(homeUi, "BlockedPlayers");
        Serialized.Set(blocked, "rowTemplate", VisualTreeAsset.Load("FriendRow"));
        var history = AddScreen<MatchHistoryScreen>(homeUi, "MatchHistory");
        Serialized.Set(history, "rowTemplate", VisualTreeAsset.Load("MatchHistoryRow"));
        AddScreen<PlaceholderScreen>(homeUi, "Leaderboard");

        AddPopup<DailyRewardsPopup>(homeUi, "DailyRewards");
        AddPopup<FreeJewelsPopup>(homeUi, "FreeJewels");

        // The leaderboard board is the view of the stage's "Leaderboard" shot.
        var stage = (HomeStage)Serialized.Get(homeUi.GetComponent<HomeUI>(), "stage");
        if (stage == null) return;
        var board = BuildLeaderboard();
        board.transform.SetParent(stage.transform, false);
        var shots = new List<HomeStage.Shot>((HomeStage.Shot[])Serialized.Get(stage, "shots") ?? new HomeStage.Shot[0]);
        var shot = shots.Find(s => s != null && s.screen == "Leaderboard");
        if (shot == null) shots.Add(shot = new HomeStage.Shot { screen = "Leaderboard" });
        shot.view = board;
        Serialized.Set(stage, "shots", shots.ToArray());
    }

    static GameObject Ui(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    static TMP_Text Text(string name, Transform parent, string text = "")
    {
        var t = Ui(name, parent).AddComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }

    /// <summary>The leaderboard canvas: scope toggles, the rows' scroll view, the own-rank bar, status and paging. Off until shown.</summary>
    public static GameObject BuildLeaderboard()
    {
        var root = new GameObject("LeaderboardCanvas", typeof(RectTransform));
        root.SetActive(false);
        root.AddComponent<Canvas>();
        var panel = root.AddComponent<LeaderboardPanel>();

        var scopes = Ui("Scopes", root.transform);
        var group = scopes.AddComponent<ToggleGroup>();
        var toggles = new Toggle[3];
        string[] names = { "ScopeGlobal", "ScopeRegion", "ScopeFriends" };
        for (int i = 0; i < 3; i++)
        {
            toggles[i] = Ui(names[i], scopes.transform).AddComponent<Toggle>();
            toggles[i].SetIsOnWithoutNotify(i == 0);
            toggles[i].group = group;
        }

        var scroll = Ui("Scroll", root.transform).AddComponent<ScrollRect>();
        var content = (RectTransform)Ui("Content", scroll.transform).transform;
        scroll.content = content;

        var bar = Ui("MyRank", root.transform).AddComponent<MyRankBar>();
        Serialized.Set(bar, "rankText", Text("MyRankRank", bar.transform));
        Serialized.Set(bar, "nameText", Text("MyRankName", bar.transform));
        Serialized.Set(bar, "pointsText", Text("MyRankPoints", bar.transform));
        Serialized.Set(bar, "tierLabel", Text("MyRankTier", bar.transform));

        var status = Text("LeaderboardStatus", root.transform);
        var loading = Ui("Loading", root.transform);
        Text("LoadingText", loading.transform, "Loading…");
        var empty = Ui("Empty", root.transform);
        empty.SetActive(false);
        var more = Ui("LoadMore", root.transform).AddComponent<Button>();
        Text("LoadMoreText", more.transform, "MORE");

        Serialized.Set(panel, "scopeToggles", toggles);
        Serialized.Set(panel, "rowPrefab", LeaderboardRowPrefab());
        Serialized.Set(panel, "content", content);
        Serialized.Set(panel, "scrollRect", scroll);
        Serialized.Set(panel, "myRankBar", bar);
        Serialized.Set(panel, "statusText", status);
        Serialized.Set(panel, "loadingIndicator", loading);
        Serialized.Set(panel, "emptyState", empty);
        Serialized.Set(panel, "loadMoreButton", more);
        return root;
    }

    static LeaderboardItem LeaderboardRowPrefab()
    {
        using (EngineLoop.BuildPrefab(out var row, "LeaderboardRow"))
        {
            row.AddComponent<RectTransform>();
            row.AddComponent<Button>();
            var item = row.AddComponent<LeaderboardItem>();
            Serialized.Set(item, "rankText", Text("Rank", row.transform));
            Serialized.Set(item, "nameText", Text("Runner", row.transform));
            Serialized.Set(item, "pointsText", Text("Points", row.transform));
            Serialized.Set(item, "tierLabel", Text("Tier", row.transform));
            Serialized.Set(item, "rankFormat", "#{0}");
            // Blank placeholder art: six avatars, and a badge per tier (Noob, Pro, Legend, Titan).
            Serialized.Set(item, "avatarImage", Ui("Avatar", row.transform).AddComponent<Image>());
            Serialized.Set(item, "avatarIcons", Placeholders("Avatar", 6));
            Serialized.Set(item, "tierBadge", Ui("TierBadge", row.transform).AddComponent<Image>());
            Serialized.Set(item, "tierBadges", Placeholders("TierBadge", 4));
            var you = Ui("You", row.transform);
            Text("YouText", you.transform, "YOU");
            you.SetActive(false);
            Serialized.Set(item, "selfHighlight", you);
            return item;
        }
    }

    static List<Sprite> Placeholders(string name, int count)
    {
        var sprites = new List<Sprite>();
        for (int i = 0; i < count; i++)
        {
            var sprite = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            sprite.name = name + i;
            sprites.Add(sprite);
        }
        return sprites;
    }

    /// <summary>
    /// The legacy uGUI store: one toggle, panel and catalogue per tab (Gear, Hats, Clothing, Skins, Emotes, Event);
    /// the gear panel holds eight cards for the gear catalogue (Assets/Resources/StoreCatalog_Gear.json), the other
    /// tabs have no catalogue and show empty cards.
    /// </summary>
    public static StoreScreen LegacyStorePrefab()
    {
        using (EngineLoop.BuildPrefab(out var root, "LegacyStore"))
        {
            root.AddComponent<RectTransform>();
            root.AddComponent<Canvas>();
            var store = root.AddComponent<StoreScreen>();
            string[] tabs = { "Gear", "Hats", "Clothing", "Skins", "Emotes", "Event" };
            var group = Ui("Tabs", root.transform).AddComponent<ToggleGroup>();
            var toggles = new Toggle[tabs.Length];
            var panels = new CanvasGroup[tabs.Length];
            var catalogs = new StoreCatalog[tabs.Length];
            catalogs[0] = Resources.Load<StoreCatalog>("StoreCatalog_Gear");
            for (int i = 0; i < tabs.Length; i++)
            {
                toggles[i] = Ui("Tab" + tabs[i], group.transform).AddComponent<Toggle>();
                toggles[i].group = group;
                panels[i] = Ui(tabs[i] + "Panel", root.transform).AddComponent<CanvasGroup>();
                for (int c = 0; c < 8; c++)
                {
                    var card = Ui(tabs[i] + "Card" + c, panels[i].transform);
                    var button = card.AddComponent<Button>();
                    var view = card.AddComponent<StoreItemView>();
                    Serialized.Set(view, "button", button);
                    Serialized.Set(view, "nameText", Text("Name", card.transform));
                    Serialized.Set(view, "priceText", Text("Price", card.transform));
                    Serialized.Set(view, "ownedText", Text("Owned", card.transform));
                    var soon = Ui("ComingSoon", card.transform);
                    Text("SoonText", soon.transform, "SOON");
                    Serialized.Set(view, "comingSoon", soon);
                }
            }
            Serialized.Set(store, "tabToggles", toggles);
            Serialized.Set(store, "tabPanels", panels);
            Serialized.Set(store, "tabCatalogs", catalogs);
            return store;
        }
    }
}
