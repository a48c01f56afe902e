using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace VelvoDor.Customization
{
    /// <summary>
    /// MM-style 2x2 item panel. A tab is either an equip slot or the buddy list:
    /// clicking an item selects (or adopts) it, and the one worn is marked with an
    /// ORANGE frame and an "EQUIPPED" badge.
    ///
    /// Picking a different part tile hands the index to the binder (SelectSet) rather
    /// than equipping directly; the marker follows the manager's SlotChanged.
    /// </summary>
    public class AvatarInventoryPanel : MonoBehaviour
    {
        /// <summary>
        /// One entry per tab on the panel, indexed by the category number the binder raises through
        /// CategoryChanged.
        /// </summary>
        [System.Serializable]
        public class Tab
        {
            /// <summary>
            /// A negative leadSlot turns the tab into the buddy list, whose items come from the
            /// buddies list instead of the manager.
            /// </summary>
            [Tooltip("Slot whose variant is shown as equipped. -1 = the buddy list.")]
            public int leadSlot;
            /// <summary>
            /// Icons pair with variants by index; a variant past the end of this array gets a tile
            /// with no icon rather than an error.
            /// </summary>
            [Tooltip("Icon per variant, in variant order.")]
            public Sprite[] icons;
            public string    title     = "HEAD";
        }

        [Header("Model")]
        [SerializeField] AvatarCustomManager   manager;
        [SerializeField] AvatarCustomizerBinder binder;
        [SerializeField] BuddyShowcase         showcase;
        [SerializeField] Tab[]                 tabs;

        [Header("Panel parts")]
        [SerializeField] RectTransform panel;
        [SerializeField] TMP_Text      titleText;
        [SerializeField] RectTransform underline;
        [SerializeField] TMP_Text      countText;
        [SerializeField] RectTransform grid;

        [Header("Look")]
        [SerializeField] TMP_FontAsset font;
        [SerializeField] Sprite        tileSprite;     // rounded fill
        [SerializeField] Sprite        frameSprite;    // rounded outline ring
        [SerializeField] Color         accent       = new Color(1f, 0.56f, 0.12f, 1f);

        // ----------------------------------------------------------------- lifecycle
        void Reset()
        {
            // Editor-only convenience when the component is first added; Awake looks the manager
            // and binder up again if they are still unassigned at runtime.
            manager = FindAnyObjectByType<AvatarCustomManager>();
            binder  = FindAnyObjectByType<AvatarCustomizerBinder>();
            showcase = FindAnyObjectByType<BuddyShowcase>();
        }

        void Awake()
        {
            if (manager == null) manager = FindAnyObjectByType<AvatarCustomManager>();
            if (binder  == null) binder  = FindAnyObjectByType<AvatarCustomizerBinder>();

            // The authored underline width is captured once, because the header tween overwrites
            // sizeDelta.x, growing it from zero to this value.
            if (underline != null) _underlineWidth = underline.sizeDelta.x;
        }

        void OnEnable()
        {
            if (binder  != null) binder.CategoryChanged += ShowTab;
            if (manager != null) manager.SlotChanged    += OnSlotChanged;
            // The intro replays on every enable, so reopening the panel slides it in again.
            PlayIntro();
        }

        void OnDisable()
        {
            if (binder  != null) binder.CategoryChanged -= ShowTab;
            if (manager != null) manager.SlotChanged    -= OnSlotChanged;

            // Settle the panel home so a disable mid-intro can't leave it offset / snapped transparent.
            if (panel != null && _panelHomeSet) panel.anchoredPosition = _panelHome;
            // Without this, a disable part way through the intro would leave the panel faded or
            // shifted the next time it is shown.
            var cg = panel != null ? panel.GetComponent<CanvasGroup>() : null;
            if (cg != null) cg.alpha = 1f;
        }

        // ------------------------------------------------------------------- animation
        // Shared entrance (UiTween): the panel slides in from the right while fading in.
        Vector2 _panelHome;
        bool    _panelHomeSet;
        Coroutine _intro;

        void PlayIntro()
        {
            if (panel == null) return;

            // The home position is recorded only on the first play; later plays start from a
            // possibly offset position and must still slide back to the true home.
            if (!_panelHomeSet) { _panelHome = panel.anchoredPosition; _panelHomeSet = true; }

            var cg = panel.GetComponent<CanvasGroup>();
            if (cg == null) cg = panel.gameObject.AddComponent<CanvasGroup>();

            // A restarted intro takes over from the running one so two tweens never fight over the
            // position and alpha.
            if (_intro != null) StopCoroutine(_intro);
            var home = _panelHome;
            _intro = StartCoroutine(UiTween.Run(0.45f, t =>
            {
                float k = UiTween.OutCubic(t);
                // The panel starts 140 units to the right of home and eases onto it, e.g. at k =
                // 0.5 it is still 70 units out.
                panel.anchoredPosition = home + new Vector2((1f - k) * 140f, 0f);
                cg.alpha = k;
            }));
        }

        void Start()
        {
            // The buddy list restores to whatever was last adopted.
            int b = PlayerPrefs.GetInt(buddyPrefKey, 0);
            // An out-of-range saved buddy index, from a shortened buddies list, simply shows
            // nothing.
            if (showcase != null && b >= 0 && b < buddies.Count) showcase.Show(buddies[b].prefab);

            // A negative ActiveCategory falls back to the first tab.
            ShowTab(binder != null && binder.ActiveCategory >= 0 ? binder.ActiveCategory : 0);
        }

        // ------------------------------------------------------------------ tab rebuild
        int _tab = -1;

        public void ShowTab(int tab)
        {
            if (tabs == null || tab < 0 || tab >= tabs.Length) return;
            // Only a real tab switch replays the header sweep and the tile cascade; a repeat
            // ShowTab for the same tab rebuilds the tiles without animation.
            bool first = tab != _tab;
            _tab = tab;

            int count = ItemCount(tab);
            // A header tween still running from the last switch is stopped so it cannot finish
            // after the new title is set.
            if (first && _header != null) StopCoroutine(_header);
            titleText.text = tabs[tab].title;
            countText.text = count + (count == 1 ? " ITEM" : " ITEMS");

            // Header sweeps in with a tracking expansion — the panel's signature moment on a switch.
            if (first)
            {
                var title = titleText.rectTransform;
                _header = StartCoroutine(UiTween.Run(0.32f, t =>
                {
                    float k = UiTween.OutCubic(t);
                    titleText.alpha        = k;
                    title.localPosition = new Vector3(title.localPosition.x, title.localPosition.y, 0f);
                    // The title starts 12 units of extra tracking apart and closes to normal
                    // spacing as it fades in.
                    titleText.characterSpacing = Mathf.Lerp(12f, 0f, k);
                    if (underline) underline.sizeDelta = new Vector2(_underlineWidth * k, underline.sizeDelta.y);
                    countText.alpha    = k;
                }));
            }

            Rebuild(tab, first);
        }

        Coroutine _header;

        int ItemCount(int tab)
        {
            if (tabs[tab].leadSlot < 0) return buddies.Count;
            // With no manager a part tab shows zero tiles instead of failing.
            return manager == null ? 0 : manager.GetVariantCount(tabs[tab].leadSlot);
        }

        void Rebuild(int tab, bool animate)
        {
            // Every rebuild destroys and recreates all tiles; Destroy is deferred to the end of
            // the frame, so old tiles briefly sit next to the new ones.
            foreach (var c in _cascade) if (c != null) StopCoroutine(c);
            _cascade.Clear();
            foreach (Transform t in grid) Destroy(t.gameObject);
            _tiles.Clear();

            int count = ItemCount(tab);
            for (int i = 0; i < count; i++)
            {
                string name;
                Sprite icon;
                if (tabs[tab].leadSlot < 0)
                {
                    name = buddies[i].name;
                    icon = buddies[i].icon;
                }
                else
                {
                    // Relies on the slot's variants list holding at least GetVariantCount entries
                    // for this slot.
                    name = manager.GetSlot(tabs[tab].leadSlot).variants[i].displayName;
                    icon = tabs[tab].icons != null && i < tabs[tab].icons.Length ? tabs[tab].icons[i] : null;
                }

                var view = MakeTile(i, name, icon);
                _tiles.Add(view);

                // Tiles pop in one after another — the MM marketplace cascade.
                if (animate)
                {
                    var cg = view.gameObject.AddComponent<CanvasGroup>();
                    var rt = view.content;
                    cg.alpha = 0f;
                    rt.localScale = Vector3.one * 0.6f;

                    _cascade.Add(StartCoroutine(UiTween.Run(0.34f, t =>
                    {
                        // The card is fully opaque by t ≈ 0.45, while the scale overshoot goes on
                        // until the tween ends.
                        cg.alpha = Mathf.Clamp01(t * 2.2f);                 // fades in early, settles after
                        rt.localScale = Vector3.one * Mathf.LerpUnclamped(0.6f, 1f,
                            UiTween.OutBack(t, 2.4f));
                    }, 0.03f + i * 0.035f)));
                }
            }

            // Without animation, so the worn tile's frame and badge appear at once on the fresh
            // tiles.
            RefreshEquipped(false);
        }

        // -------------------------------------------------------------------- tile building
        class TileView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
        {
            public AvatarInventoryPanel owner;
            public int           index;
            public RectTransform content;     // card, icon and name
            public Image         frame;       // orange ring that marks the worn item
            public RectTransform badge;       // "EQUIPPED" chip, top-left
            public TMP_Text      label;
            public bool          equipped;

            bool  _hover;
            bool  _down;
            float _s = 1f;

            public void OnPointerEnter(PointerEventData e) => _hover = true;

            public void OnPointerExit(PointerEventData e)
            {
                _hover = false;
                _down  = false;
            }

            public void OnPointerDown(PointerEventData e) => _down = true;

            /// <summary>
            /// Leaving the tile clears _down, so dragging off and releasing elsewhere never picks.
            /// </summary>
            public void OnPointerUp(PointerEventData e)
            {
                // A click only counts when released over the tile it was pressed on.
                if (_down && _hover) owner.Pick(index);
                _down = false;
            }

            void Update()
            {
                float goal = _down ? 0.94f : _hover ? 1.06f : 1f;
                // Frame-rate independent smoothing on unscaled time, so hover and press still
                // animate while the game is paused.
                _s = Mathf.Lerp(_s, goal, 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
                content.localScale = Vector3.one * _s;

                // Tiles that aren't worn preview the frame on hover.
                if (!equipped)
                {
                    var c = frame.color;
                    c.a = Mathf.Lerp(c.a, _hover ? 0.55f : 0f, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
                    frame.color = c;
                }
            }
        }

        TileView MakeTile(int index, string name, Sprite icon)
        {
            var go   = new GameObject("Item_" + index, typeof(RectTransform));
            go.transform.SetParent(grid, false);

            // The parent's own graphic is the hit area (clicks over the icon/text still land here).
            go.AddComponent<Image>().color = new Color(0, 0, 0, 0);

            // Content (card + icon + text) scales together on hover/press around its own centre,
            // so the thin orange frame stays glued to the card as it pops up like MM's tiles.
            var content = NewRect("Content", go.transform);
            Stretch(content);
            var card = content.gameObject.AddComponent<Image>();
            card.sprite = tileSprite; card.type = Image.Type.Sliced;
            card.color = tileColor; card.raycastTarget = false;

            // Name lives on a band at the bottom and the icon floats above it, so the
            // two read as one card as they did in MM's inventory.
            var band = NewRect("Band", content);
            band.anchorMin = new Vector2(0f, 0f); band.anchorMax = new Vector2(1f, 0f);
            band.pivot = new Vector2(0.5f, 0f);
            band.sizeDelta = new Vector2(0f, 30f); band.anchoredPosition = Vector2.zero;
            var bandImg = band.gameObject.AddComponent<Image>();
            bandImg.sprite = tileSprite; bandImg.type = Image.Type.Sliced;
            bandImg.color = bandColor; bandImg.raycastTarget = false;

            var label = NewText("Name", band, name, 17f, nameColor);
            Stretch(label.rectTransform);
            label.alignment = TextAlignmentOptions.Center;

            var iconRt = NewRect("Icon", content);
            iconRt.anchorMin = new Vector2(0f, 0f); iconRt.anchorMax = new Vector2(1f, 1f);
            // The icon keeps 34 units clear at the bottom, enough for the 30-unit name band plus a
            // 4-unit gap.
            iconRt.offsetMin = new Vector2(8, 34); iconRt.offsetMax = new Vector2(-8, -6);
            var iconImg = iconRt.gameObject.AddComponent<Image>();
            iconImg.sprite = icon; iconImg.preserveAspect = true; iconImg.raycastTarget = false;
            iconImg.enabled = icon != null;

            // Worn item gets the MM treatment: an orange frame around the card plus an
            // "EQUIPPED" chip locked to its top-left corner.
            var frameRt = NewRect("Frame", content);
            Stretch(frameRt);
            // The frame reaches 2 units past the card on every side so the ring sits around its
            // edge.
            frameRt.offsetMin = new Vector2(-2, -2); frameRt.offsetMax = new Vector2(2, 2);
            var frame = frameRt.gameObject.AddComponent<Image>();
            frame.sprite = frameSprite; frame.type = Image.Type.Sliced;
            frame.color = new Color(accent.r, accent.g, accent.b, 0f);
            frame.raycastTarget = false;

            var badgeRt = NewRect("Equipped", content);
            badgeRt.anchorMin = badgeRt.anchorMax = new Vector2(0f, 1f);
            badgeRt.pivot = new Vector2(0f, 0.5f);
            badgeRt.anchoredPosition = new Vector2(-2f, 2f);
            badgeRt.sizeDelta = new Vector2(62f, 16f);
            var badge = badgeRt.gameObject.AddComponent<Image>();
            badge.sprite = tileSprite; badge.type = Image.Type.Sliced;
            badge.color = accent; badge.raycastTarget = false;
            var badgeText = NewText("Text", badgeRt, "EQUIPPED", 10f, new Color(0.12f, 0.08f, 0.03f));
            Stretch(badgeText.rectTransform);
            badgeText.alignment = TextAlignmentOptions.Center;
            // The badge starts hidden at scale zero; RefreshEquipped scales it up on the worn
            // tile.
            badgeRt.localScale = Vector3.zero;

            var tile = go.AddComponent<TileView>();
            tile.owner = this; tile.index = index;
            tile.content = content; tile.frame = frame; tile.badge = badgeRt; tile.label = label;
            return tile;
        }

        RectTransform NewRect(string n, Transform parent)
        {
            var rt = new GameObject(n, typeof(RectTransform)).transform as RectTransform;
            rt.SetParent(parent, false);
            return rt;
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
        }

        TMP_Text NewText(string n, Transform parent, string text, float size, Color color)
        {
            var t = NewRect(n, parent).gameObject.AddComponent<TextMeshProUGUI>();
            if (font) t.font = font;
            t.text = text; t.fontSize = size; t.color = color;
            // Upper case, single line, clipped with an ellipsis when it doesn't fit.
            t.fontStyle = FontStyles.UpperCase;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.raycastTarget = false;
            return t;
        }

        // ------------------------------------------------------------- equipped state
        int EquippedIndex()
        {
            // No tab has been shown yet, so no tile counts as worn.
            if (_tab < 0) return -1;
            if (tabs[_tab].leadSlot < 0)
            {
                // Buddy tab mirrors what's on the display, the same as a part tab mirrors its slot.
                if (showcase == null || showcase.Current == null) return -1;
                // With a buddy on display, the saved index marks the worn tile; an out-of-range
                // saved value marks no tile.
                return PlayerPrefs.GetInt(buddyPrefKey, 0);
            }
            return manager == null ? -1 : manager.GetVariantIndex(tabs[_tab].leadSlot);
        }

        /// Moves the frame + badge with the worn index. Called on rebuild, on tab
        /// switch, and whenever the slot changes.
        void RefreshEquipped(bool animate)
        {
            int equipped = EquippedIndex();
            for (int i = 0; i < _tiles.Count; i++)
            {
                var t = _tiles[i];
                bool on  = i == equipped;
                // The badge tween below must know whether this tile was already worn before the
                // cache is updated.
                bool was = t.equipped;            // capture before the cached state is overwritten
                t.equipped = on;                  // keep cached state in sync (the tile's hover glow reads it)

                t.label.color = on ? accent : nameColor;

                t.frame.color = new Color(accent.r, accent.g, accent.b, on ? 1f : 0f);

                // The badge pops onto the worn tile, and off the one that used to wear it.
                if (on && (!was || !animate))
                {
                    if (animate)
                        StartCoroutine(UiTween.Run(0.35f, k =>
                            t.badge.localScale = Vector3.one * Mathf.LerpUnclamped(0f, 1f, UiTween.OutBack(k, 3f))));
                    else
                        t.badge.localScale = Vector3.one;
                }
                else if (!on && was)
                {
                    if (animate)
                        StartCoroutine(UiTween.Run(0.15f, k => t.badge.localScale = Vector3.one * (1f - k)));
                    else
                        t.badge.localScale = Vector3.zero;
                }
                else if (!on)
                    t.badge.localScale = Vector3.zero;
            }
        }

        void OnSlotChanged(int slot)
        {
            // Slot changes matter only to part tabs; the buddy tab is refreshed from Pick.
            if (_tab >= 0 && tabs[_tab].leadSlot >= 0) RefreshEquipped(true);
        }

        // ------------------------------------------------------------------ interaction
        /// <summary>
        /// A tile was clicked. The panel never applies a variant itself.
        ///
        ///  - Part tiles hand the index to the binder's SelectSet; picking the variant
        ///    that is already worn does nothing.<br/>
        ///  - Buddy tiles adopt immediately — buddy has its own display.
        /// </summary>
        public void Pick(int index)
        {
            if (_tab < 0) return;

            if (tabs[_tab].leadSlot < 0)
            {
                if (index < 0 || index >= buddies.Count) return;

                // Adopt: persist + show on the display. The manager is untouched.
                // Adopting the buddy already on the display celebrates instead of doing nothing —
                // the click visibly *is* the adoption and confirms it happened.
                bool same = PlayerPrefs.GetInt(buddyPrefKey, 0) == index
                            && showcase != null && showcase.Current != null;

                // Saved straight away so a restart restores this buddy in Start.
                PlayerPrefs.SetInt(buddyPrefKey, index); PlayerPrefs.Save();
                if (showcase != null)
                {
                    if (same) showcase.Celebrate();
                    else showcase.Show(buddies[index].prefab);
                }
                RefreshEquipped(true);
                return;
            }

            // Picking the variant that's already on the character is a no-op.
            if (manager.GetVariantIndex(tabs[_tab].leadSlot) == index) return;

            if (binder != null) binder.SelectSet(index);
            // The marker is refreshed now; when the binder applies the pick, OnSlotChanged
            // refreshes it again.
            RefreshEquipped(true);
        }
        [SerializeField] List<Buddy> buddies = new List<Buddy>();

        [SerializeField] string buddyPrefKey = "VelvoDor.Avatar.__buddy";
        [SerializeField] Color tileColor   = new Color(0.14f, 0.15f, 0.19f);
        [SerializeField] Color bandColor   = new Color(0.22f, 0.23f, 0.28f);
        [SerializeField] Color nameColor   = new Color(0.92f, 0.93f, 0.96f);

        [System.Serializable]
        public class Buddy
        {
            public string name = "Pip"; public Sprite icon;
            public GameObject prefab;
        }

        readonly List<TileView> _tiles = new List<TileView>();
        readonly List<Coroutine> _cascade = new List<Coroutine>();
        float _underlineWidth = 70f;
    }
}
