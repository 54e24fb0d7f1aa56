using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace XRays
{
    /// <summary>
    /// In-game window built only through Jotunn's own GUIManager factories — the same way
    /// the vanilla windows are made, so it picks up their fonts, spacing and button style.
    ///
    /// The window is built the first time it is opened. A failure is caught and logged.
    /// </summary>
    internal class Panel
    {
        /// <summary>
        /// Text and toggles are anchored at the top centre, so x is measured from the middle. A
        /// margin of ±215 in a 470 wide window leaves 20 at each side.
        /// </summary>
        private const float PanelWidth = 470f;
        private const float LeftMargin = -215f;
        private const float RightMargin = 215f;
        private const float ToggleSize = 26f;
        /// <summary>
        /// Refresh runs about 2.5 times a second. Counting, which walks the world, runs on the
        /// slower interval below.
        /// </summary>
        private const float RefreshInterval = 0.4f;
        private const float CountInterval = 1.5f;

        private const string SaveTip =
            "Writes the options ticked right now to the config. The saved setup is never applied "
            + "by itself, not even when the game starts: it only comes back with the "
            + "\"Restore setup\" button.";

        private const string RestoreTip =
            "Ticks back the options written with \"Save setup\", right away. Nothing of it runs "
            + "while the game loads, so this button is the only way the saved setup is applied.";

        private const string TooltipsTip =
            "Shows the little box describing a row while the pointer rests on it. Turning it off "
            + "takes every box away.";

        // How large the panel may be, and how small the list shown in its middle may get.
        private const float MinPanelHeight = 360f;
        private const float MaxPanelHeight = 1200f;
        private const float BottomPadding = 8f;
        private const float MinViewportHeight = 160f;

        // Where the scroll bar sits and how thick it is drawn.
        private const float ScrollbarInset = 6f;
        private const float ScrollbarWidth = 10f;

        private readonly XRays plugin;
        private readonly VisibilityManager visibility;
        private GameObject root;
        private Transform container;
        private RectTransform viewportRect;
        private RectTransform contentRect;
        private RectTransform scrollbarRect;
        private float headerHeight;
        private float contentHeight;
        private float builtHeight;
        private Toggle terrainToggle;
        private Toggle waterToggle;
        private Toggle cloudsToggle;
        private Toggle mistToggle;
        private Toggle playerToggle;
        private Toggle hudToggle;
        private Toggle tooltipsToggle;
        private Button revealButton;
        private Text cursorText;
        private Text objectsText;

        // The little description boxes of the rows, taken away when the panel closes.
        private Tooltip tip;

        private const float LayerRowHeight = 30f;
        private const float LayerLabelGap = 6f;
        private const float LayerItemGap = 14f;
        /// <summary>
        /// The room between the two margins, 2 × 215.
        /// </summary>
        private const float LayerLineWidth = 430f;
        private const int LayerFontSize = 14;

        // The vanilla text colour, so the rows fit the dialogs around them.
        internal static readonly Color BodyColor = new Color(0.93f, 0.88f, 0.79f, 1f);

        private float refreshTimer;
        private float countTimer;
        private int countCursor;

        // The parent new controls are built in: the scroll content while building, else the window.
        private Transform Parent
        {
            get { return container != null ? container : root.transform; }
        }

        private class CategoryRow
        {
            public Category Category;
            public Toggle Toggle;
            public Text Label;
            public Text Count;
        }

        // A show/hide option for one on/off value of the object system (VisibilityManager):
        // its checkbox, the label behind it, and the width the pair occupies in the line.
        private class LayerOption
        {
            public Toggle Toggle;
            public Text Label;
            public float Width;
        }

        private readonly List<CategoryRow> categoryRows = new List<CategoryRow>();

        public Panel(XRays owner, VisibilityManager manager)
        {
            plugin = owner;
            visibility = manager;
        }

        public bool IsOpen
        {
            get { return root != null && root.activeSelf; }
        }

        // True when the panel is up and actually drawn.
        public bool IsVisible
        {
            get
            {
                // Beyond being active itself, the window needs every parent active and its
                // read-out enabled before it is actually drawn.
                return IsOpen
                       && root.activeInHierarchy
                       && cursorText != null
                       && cursorText.isActiveAndEnabled;
            }
        }

        public string CursorText
        {
            get { return cursorText != null ? cursorText.text : null; }
        }

        public void Toggle()
        {
            if (IsOpen) Close();
            else Open();
        }

        public void Open()
        {
            // If the build fails, nothing is shown and the input is not blocked.
            if (root == null && !Build()) return;
            if (root == null) return;
            root.SetActive(true);

            // Free the cursor while the window is up, so the buttons can be reached.
            GUIManager.BlockInput(true);

            Refresh();
            RefreshCounts();
        }

        public void Close()
        {
            // Input blocking is always released here, even when the window was already closed.
            if (root != null && root.activeSelf) root.SetActive(false);

            // Hand the cursor back, so the window is not left forced open.
            GUIManager.BlockInput(false);
            if (tip != null) tip.Reset();
        }

        // Forgets the built window, so the next open builds it again.
        public void Invalidate()
        {
            // Only references are dropped here. An existing window object stays in the scene
            // unless the caller destroys it.
            root = null;
            container = null;
            tip = null;
            viewportRect = null;
            contentRect = null;
            scrollbarRect = null;
            headerHeight = 0f;
            contentHeight = 0f;
            builtHeight = 0f;
            terrainToggle = null;
            waterToggle = null;
            cloudsToggle = null;
            mistToggle = null;
            playerToggle = null;
            hudToggle = null;
            tooltipsToggle = null;
            revealButton = null;
            cursorText = null;
            objectsText = null;
            countCursor = 0;
            categoryRows.Clear();
        }

        public void Tick(float deltaTime)
        {
            if (!IsOpen) return;
            // The timer is reset to zero, not reduced by the interval, so any time left over is
            // dropped.
            refreshTimer += deltaTime;
            if (refreshTimer >= RefreshInterval)
            {
                refreshTimer = 0f;
                Refresh();
            }

            countTimer += deltaTime;
            // Only one row is counted per interval. With 12 categories, a full pass takes 12 × 1.5
            // = 18 seconds.
            if (countTimer >= CountInterval)
            {
                countTimer = 0f;
                TickCounts();
            }

            // `tip` is created right after the woodpanel in BuildPanel, so it exists whenever
            // IsOpen is true.
            if (plugin.ShowTooltips.Value) tip.Tick(deltaTime);
            else tip.Reset();
        }

        // Size, checkboxes and readout of the open panel, brought up to date with the config
        // and the object system (VisibilityManager). Run on open, on the cadence and after
        // every user change.
        public void Refresh()
        {
            if (!IsOpen) return;

            // A config value outside the range is clamped: 2000 becomes 1200 and 100 becomes 360.
            // The window is only re-laid when the clamped height differs from the current one.
            float height = Mathf.Clamp(plugin.PanelHeight.Value, MinPanelHeight, MaxPanelHeight);
            if (!Mathf.Approximately(height, builtHeight)) ApplyHeight(height);

            // WithoutNotify, so reading the state back does not fire onValueChanged. That event
            // would call the Set* methods and Refresh again.
            terrainToggle.SetIsOnWithoutNotify(visibility.TerrainHidden);
            waterToggle.SetIsOnWithoutNotify(visibility.WaterHidden);
            cloudsToggle.SetIsOnWithoutNotify(visibility.CloudsHidden);
            mistToggle.SetIsOnWithoutNotify(visibility.MistHidden);
            playerToggle.SetIsOnWithoutNotify(visibility.PlayerHidden);
            hudToggle.SetIsOnWithoutNotify(visibility.HudHidden);
            tooltipsToggle.SetIsOnWithoutNotify(plugin.ShowTooltips.Value);
            foreach (CategoryRow row in categoryRows)
                row.Toggle.SetIsOnWithoutNotify(visibility.IsCategoryHidden(row.Category.Key));
            // The one button is the three things the object system knows, in its own words:
            // Hide while nothing is ticked (the first press ticks everything), Reveal once
            // something is ticked, Restore while that reveal is up.
            SetButtonLabel(revealButton,
                visibility.IsRevealing ? "Restore" :
                visibility.AnyOptionChecked ? "Reveal" : "Hide");
            objectsText.text = "Hidden objects: " + visibility.HiddenRootCount
                               + "    Other: " + visibility.OffListCount;

            // Not over the window itself: the description of what is under the crosshair.
            if (!PointerOverPanel())
                cursorText.text = PickService.Describe(plugin.PickDistance.Value, visibility);
        }

        private bool PointerOverPanel()
        {
            return root != null
                   && RectTransformUtility.RectangleContainsScreenPoint(
                       root.GetComponent<RectTransform>(), Input.mousePosition);
        }

        /// <summary>
        /// Every row at once, on open. After that, TickCounts refreshes one row at a time.
        /// </summary>
        public void RefreshCounts()
        {
            if (!IsOpen) return;
            foreach (CategoryRow row in categoryRows)
                row.Count.text = Categories.Count(row.Category).ToString();
        }

        // One row of the list per tick, round robin.
        public void TickCounts()
        {
            if (!IsOpen || categoryRows.Count == 0) return;
            // Wraps the cursor back into range if the list was rebuilt shorter. The Count == 0
            // guard above keeps this modulo from dividing by zero.
            countCursor %= categoryRows.Count;
            CategoryRow row = categoryRows[countCursor++];
            row.Count.text = Categories.Count(row.Category).ToString();
        }

        private bool Build()
        {
            try
            {
                return BuildPanel();
            }
            catch (Exception exception)
            {
                // The half-built window is destroyed before Invalidate, because Invalidate only
                // drops references. Returning false keeps Open from showing it; the next Open
                // builds again.
                if (root != null) UnityEngine.Object.Destroy(root);
                Invalidate();
                plugin.Log.LogError("XRays panel: build failed: " + exception);
                return false;
            }
        }

        private bool BuildPanel()
        {
            // Jötunn's front canvas can still be missing at this point. This returns false without
            // throwing, so a later Open tries again.
            if (GUIManager.CustomGUIFront == null)
            {
                plugin.Log.LogWarning("XRays panel: Jötunn interface not available yet");
                return false;
            }

            GUIManager gui = GUIManager.Instance;

            // The header is laid out first and measured, so the list starts right under it at
            // whatever height the window came out at, and the area in between scrolls.
            float cursor = LayerItemGap;

            // Centre y of the next row of this height, going down from the top; it also moves the
            // cursor past that row. With cursor = 14 and a 44 high title row: y = -(14 + 22) = -36
            // and cursor becomes 58, so headerHeight = 58 + 8 = 66.
            float NextRow(float height)
            {
                float y = -(cursor + height / 2f);
                cursor += height;
                return y;
            }

            int categoryCount = Categories.DisplayOrder.Length;
            // Seven fixed rows plus one per category. Index 0 is the title, 1 the read-out, 2 to
            // categoryCount + 1 the categories, then the readout, setup buttons, tooltip toggle,
            // action buttons and help.
            float[] rowY = new float[7 + categoryCount];
            rowY[0] = NextRow(44f);            // title and close button
            headerHeight = cursor + 8f;
            // From here on the y values are inside the scroll content, not the window, so the
            // cursor starts again near zero. With cursor = 6 the read-out gets y = -(6 + 40) =
            // -46.
            cursor = 6f;                       // the list starts at the top of the scroll area
            rowY[1] = NextRow(80f);            // the read-out under the cursor

            // Set before MakeScrollArea, because GetViewportHeight reads it together with
            // headerHeight.
            builtHeight = Mathf.Clamp(plugin.PanelHeight.Value, MinPanelHeight, MaxPanelHeight);

            // A Jötunn woodpanel: the same frame, background and nine-sliced border the game
            // gives its own windows.
            root = gui.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                                       new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                                       new Vector2(280f, 0f), PanelWidth, builtHeight, true);
            if (root == null)
            {
                plugin.Log.LogError("XRays panel: woodpanel creation failed");
                return false;
            }

            categoryRows.Clear();
            // The title and the Close button are built straight in the window. MakeScrollArea then
            // switches `container` to the scroll content, so every later control lands in the
            // list.
            container = root.transform;
            tip = new Tooltip(root.GetComponent<RectTransform>());

            MakeText("XRays", LeftMargin, rowY[0], 300f, LayerRowHeight,
                     22, gui.ValheimOrange, TextAnchor.MiddleLeft, gui.AveriaSerifBold);

            // Close button in the top right corner.
            Button closeButton = MakeButton("Close", RightMargin, rowY[0], 96f, LayerRowHeight);
            closeButton.onClick.AddListener(Close);
            tip.Attach(closeButton.gameObject, "Closes the panel (Escape by default).");

            // Everything listed sits in a viewport with a scroll bar beside it, so the
            // header and the buttons stay reachable at any height.
            MakeScrollArea();

            cursorText = MakeText("Under the cursor: —", LeftMargin, rowY[1],
                     LayerLineWidth, 80f, 13, BodyColor, TextAnchor.MiddleLeft,
                     gui.AveriaSerif);
            cursor += ScrollbarWidth;

            // ===== Show / hide options =====
            cursor = MakeLayerOptions(gui, cursor);

            // ===== Show / hide categories, then the readout and the buttons =====
            for (int i = 0; i < categoryCount; i++)
                rowY[2 + i] = NextRow(ToggleSize);
            rowY[2 + categoryCount] = NextRow(LayerRowHeight);   // the object readout
            rowY[3 + categoryCount] = NextRow(36f);              // Save / Restore setup
            rowY[4 + categoryCount] = NextRow(ToggleSize);       // the tooltip toggle
            rowY[5 + categoryCount] = NextRow(34f);              // Reveal / Hide all / Show all
            rowY[6 + categoryCount] = NextRow(100f);             // the shortcut help

            // MakeScrollArea already ran before the list was measured, so the content rect still
            // has its old height there; the ApplyHeight below gives it this measured one.
            contentHeight = cursor + 16f;   // the layers and the checkboxes are in

            ApplyHeight(builtHeight);

            for (int i = 0; i < categoryCount; i++)
            {
                Category category = Categories.DisplayOrder[i];
                float categoryY = rowY[2 + i];
                // `category` is a fresh local each pass, so every toggle's lambda keeps its own
                // row's category rather than one shared loop value.
                CategoryRow row = new CategoryRow
                {
                    Category = category,
                    Toggle = MakeToggle(LeftMargin, categoryY, visibility.IsCategoryHidden(category.Key),
                                        hidden => OnCategoryToggle(category, hidden))
                };
                // Two texts and the toggle, so the count does not slide when the words grow;
                // the description of the row is on all three, toggle and both texts.
                row.Label = MakeText(category.Label, LeftMargin + ToggleSize + 10f, categoryY,
                                     250f, ToggleSize, 15, BodyColor,
                                     TextAnchor.MiddleLeft, gui.AveriaSerif);
                row.Count = MakeText("0", RightMargin, categoryY, 120f, ToggleSize,
                                     LayerFontSize, BodyColor, TextAnchor.MiddleRight,
                                     gui.AveriaSerif, true);
                tip.Attach(row.Toggle.gameObject, category.Description);
                tip.Attach(row.Label.gameObject, category.Description);
                tip.Attach(row.Count.gameObject, category.Description);
                categoryRows.Add(row);
            }

            // ===== The readout, the setup buttons, the reveal and the help =====
            const int objectsCount = 1;               // the object readout
            const int setupButtonsCount = 1;          // Save / Restore setup
            const int tooltipCount = 1;               // the tooltip toggle
            const int actionsCount = 1;               // Reveal / Hide all / Show all
            // It matches the layout of rowY: the categories fill indexes 2 to categoryCount + 1,
            // and the readout comes right after.
            int objectsRow = categoryCount + 2;
            int saveRestoreRow = objectsRow + objectsCount;
            int tooltipRow = saveRestoreRow + setupButtonsCount;
            int actionsRow = tooltipRow + tooltipCount;
            int helpRow = actionsRow + actionsCount;

            objectsText = MakeText("Hidden objects: 0    Other: 0", LeftMargin,
                     rowY[objectsRow], 230f, LayerRowHeight,
                     LayerFontSize, BodyColor, TextAnchor.MiddleLeft, gui.AveriaSerif);
            tip.Attach(objectsText.gameObject,
                "The object roots currently invisible (ticked categories, objects picked " +
                "one by one, Hide all), and what is hidden without a row of its own in this " +
                "list.");

            // Saving writes what is ticked at the moment of the press; restoring applies the
            // one stored setup again (never on its own while the game loads).
            Button saveButton = MakeButton("Save setup", -5f, rowY[saveRestoreRow], 210f, 24f);
            saveButton.onClick.AddListener(OnSaveSetup);
            tip.Attach(saveButton.gameObject, SaveTip);
            Button restoreButton = MakeButton("Restore setup", RightMargin, rowY[saveRestoreRow],
                                              210f, 24f);
            restoreButton.onClick.AddListener(OnRestoreSetup);
            tip.Attach(restoreButton.gameObject, RestoreTip);

            // Tooltip master switch, kept in the config file.
            tooltipsToggle = MakeToggle(LeftMargin, rowY[tooltipRow],
                                        plugin.ShowTooltips.Value, OnTooltipsToggle);
            Text tipLabel = MakeText("Show tooltips", LeftMargin + ToggleSize + 10f, rowY[tooltipRow],
                                     380f, ToggleSize, 15, BodyColor, TextAnchor.MiddleLeft,
                                     gui.AveriaSerif);
            tip.Attach(tooltipsToggle.gameObject, TooltipsTip);
            tip.Attach(tipLabel.gameObject, TooltipsTip);

            // One mechanism, three faces (VisibilityManager.ToggleChecked): empty, it ticks
            // everything and shows it; ticked, it shows everything those options hide and
            // keeps the setup; shown that way, it brings exactly that setup back.
            revealButton = MakeButton("Reveal", 15f, rowY[actionsRow], 90f, LayerRowHeight);
            revealButton.onClick.AddListener(OnToggleReveal);
            // A delegate, not a string, so the text is worked out when the box shows and follows
            // the button's current state.
            tip.Attach(revealButton.gameObject, RevealTip);

            // Checks every option at once.
            Button hideAllButton = MakeButton("Hide all", 115f, rowY[actionsRow], 90f,
                                              LayerRowHeight);
            hideAllButton.onClick.AddListener(OnHideAll);
            tip.Attach(hideAllButton.gameObject,
                       "Checks every option of the list at once: terrain, water, clouds, mist, " +
                       "character, HUD and every category. It also replaces the setup the " +
                       "reveal would bring back.");

            // Unchecks every option and shows the objects picked one by one again.
            Button showAllButton = MakeButton("Show all", RightMargin, rowY[actionsRow], 90f,
                                              LayerRowHeight);
            showAllButton.onClick.AddListener(OnRestoreAll);
            tip.Attach(showAllButton.gameObject,
                       "Everything back on screen: every option unchecked and the objects " +
                       "picked one by one shown again. It also replaces the setup the reveal " +
                       "would bring back.");

            string help = PluginHelpText();
            MakeText(help, LeftMargin, rowY[helpRow],
                     LayerLineWidth, 100f, 13, BodyColor, TextAnchor.MiddleLeft,
                     gui.AveriaSerif);

            // From here on, Parent is the window itself again.
            container = null;                  // back to the window itself
            return true;
        }

        // Draws the show/hide options in one line, or in two when their total width goes
        // past LayerLineWidth, and returns the position below the last line.
        private float MakeLayerOptions(GUIManager gui, float top)
        {
            // One show/hide option per value of the object system, in the order their
            // checkboxes go.
            LayerOption[] options = new[]
            {
                MakeLayerOption(gui, "Clouds",
                                "The clouds of the sky: the big planes and the horizon " +
                                "cylinder, the particle clouds and the distant mist clouds.",
                                visibility.CloudsHidden, v => { visibility.SetClouds(v); Refresh(); }),
                MakeLayerOption(gui, "HUD",
                                "The whole in-game HUD: health, stamina and eitr bars, hot bar, " +
                                "mini map, crosshair, hints and panels.",
                                visibility.HudHidden, v => { visibility.SetHud(v); Refresh(); }),
                MakeLayerOption(gui, "Mist",
                                "The mist and the fog: ground mist, weather fog, distant fog " +
                                "planes, ocean mist, the Mistlands mist and the distance fog " +
                                "of the game.",
                                visibility.MistHidden, v => { visibility.SetMist(v); Refresh(); }),
                MakeLayerOption(gui, "Player",
                                "Your own character — body, armor and held item — out of the " +
                                "picture. Renderers only; the camera and the colliders stay.",
                                visibility.PlayerHidden, v => { visibility.SetPlayer(v); Refresh(); }),
                MakeLayerOption(gui, "Terrain",
                                "The ground itself: the loaded zones, the sea bed and the " +
                                "horizon, taken away so you can see through it.",
                                visibility.TerrainHidden, v => { visibility.SetTerrain(v); Refresh(); }),
                MakeLayerOption(gui, "Water",
                                "The water: the surface of the loaded zones and the sea drawn " +
                                "beyond them.",
                                visibility.WaterHidden, v => { visibility.SetWater(v); Refresh(); })
            };
            cloudsToggle = options[0].Toggle;
            hudToggle = options[1].Toggle;
            mistToggle = options[2].Toggle;
            playerToggle = options[3].Toggle;
            terrainToggle = options[4].Toggle;
            waterToggle = options[5].Toggle;

            // All on the first line while they fit; otherwise the first half there and the
            // rest on a second line.
            float total = 0f;
            for (int i = 0; i < options.Length; i++)
                total += options[i].Width + (i > 0 ? LayerItemGap : 0f);

            // If the total fits in 430, every option goes on one line. Otherwise the first line
            // gets half, rounded up: six options give 3 and 3, seven would give 4 and 3.
            int firstCount = total <= LayerLineWidth ? options.Length : (options.Length + 1) / 2;
            float rowY = -(top + LayerRowHeight / 2f);
            PlaceLayers(options, 0, firstCount, rowY);
            top += LayerRowHeight;

            if (firstCount < options.Length)
            {
                rowY = -(top + LayerRowHeight / 2f);
                PlaceLayers(options, firstCount, options.Length - firstCount, rowY);
                top += LayerRowHeight;
            }

            return top;
        }

        // One show/hide option: the checkbox, the label behind it and the width the pair
        // takes. The label's box is given exactly the width of its text. Position is left
        // to PlaceLayers.
        private LayerOption MakeLayerOption(GUIManager gui, string label, string tipText,
                                            bool shown, Action<bool> onChanged)
        {
            Toggle toggle = MakeToggle(LeftMargin, 0f, shown, onChanged);
            Text text = MakeText(label, LeftMargin, 0f, 300f, ToggleSize,
                                 LayerFontSize, BodyColor, TextAnchor.MiddleLeft,
                                 gui.AveriaSerif);
            // preferredWidth under Wrap is capped by the 300 wide box. Overflow is switched on
            // just long enough to measure the unwrapped text, and the old mode is put back.
            HorizontalWrapMode wrap = text.horizontalOverflow;
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            float textWidth = text.preferredWidth;
            text.horizontalOverflow = wrap;
            text.rectTransform.sizeDelta =
                new Vector2(textWidth + LayerLabelGap, ToggleSize);
            LayerOption option = new LayerOption
            {
                Toggle = toggle,
                Label = text,
                Width = ToggleSize + LayerLabelGap + textWidth
            };

            // Both the checkbox and the label show the option's description.
            tip.Attach(toggle.gameObject, tipText);
            tip.Attach(text.gameObject, tipText);

            return option;
        }

        // Moves options into their line: from the left margin, left to right over
        // LayerItemGap, both the checkbox and the label behind it.
        private static void PlaceLayers(LayerOption[] options, int from, int count, float y)
        {
            float x = LeftMargin;
            for (int i = from; i < from + count; i++)
            {
                LayerOption option = options[i];
                // The checkbox starts at x, and the label starts 6 past its 26 wide box. The next
                // option starts 14 past this one's Width.
                option.Toggle.GetComponent<RectTransform>().anchoredPosition =
                    new Vector2(x, y);
                option.Label.rectTransform.anchoredPosition =
                    new Vector2(x + ToggleSize + LayerLabelGap, y);
                x += option.Width + LayerItemGap;
            }
        }

        // ===== The scroll area under the header =====

        // A clipped viewport under the header, a content area the rows are built in, and a
        // scroll bar beside the viewport. The bar is hidden while nothing scrolls.
        private void MakeScrollArea()
        {
            float viewportHeight = GetViewportHeight(builtHeight);

            GameObject viewportObject = new GameObject("XRaysViewport", typeof(RectTransform),
                typeof(CanvasRenderer), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            viewportRect = (RectTransform)viewportObject.transform;
            viewportRect.SetParent(root.transform, false);
            viewportRect.anchorMin = new Vector2(0.5f, 1f);
            viewportRect.anchorMax = new Vector2(0.5f, 1f);
            viewportRect.pivot = new Vector2(0.5f, 1f);
            // Top-centre anchor and pivot, so -headerHeight puts the viewport's top edge just
            // under the header.
            viewportRect.anchoredPosition = new Vector2(0f, -headerHeight);
            viewportRect.sizeDelta = new Vector2(PanelWidth, viewportHeight);

            Image viewportImage = viewportObject.GetComponent<Image>();
            // A fully transparent image that still takes raycasts, so the wheel and drags over the
            // gaps between rows reach the ScrollRect on this object instead of falling through.
            viewportImage.color = new Color(0f, 0f, 0f, 0f);
            viewportImage.raycastTarget = true;

            contentRect = MakeContentRect(viewportHeight);

            ScrollRect scroll = viewportObject.GetComponent<ScrollRect>();
            scroll.content = contentRect;
            scroll.viewport = viewportRect;
            scroll.horizontal = false;
            scroll.vertical = true;
            // The list cannot be pulled past its ends, and it stops as soon as the input does.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            // Scales each wheel step to about one row's height.
            scroll.scrollSensitivity = LayerRowHeight;
            // Opens scrolled to the top.
            scroll.verticalNormalizedPosition = 1f;

            Scrollbar scrollbar = MakeScrollbar(viewportHeight);
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            scroll.verticalScrollbarSpacing = 4f;

            container = contentRect;
        }

        // Everything inside the viewport is laid out on one content rectangle, the height of
        // the list. Anchored top center, so a new content height keeps the top edge where
        // it is and only the bottom one moves away.
        private RectTransform MakeContentRect(float viewportHeight)
        {
            RectTransform rect = new GameObject("XRaysContent", typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(viewportRect, false);
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = Vector2.zero;
            // Never shorter than the viewport: a list that fits leaves nothing to scroll, and
            // AutoHide then hides the bar.
            rect.sizeDelta = new Vector2(PanelWidth, Mathf.Max(contentHeight, viewportHeight));
            return rect;
        }

        // A vertical scroll bar sized to the viewport: a dark see-through track and a handle
        // in the body colour stretched over it.
        private Scrollbar MakeScrollbar(float viewportHeight)
        {
            GameObject scrollbarObject = new GameObject("XRaysScrollbar",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Scrollbar));
            scrollbarRect = (RectTransform)scrollbarObject.transform;
            // Parented to the window, not the viewport, so the RectMask2D that clips the list does
            // not clip the bar.
            scrollbarRect.SetParent(root.transform, false);
            scrollbarRect.anchorMin = new Vector2(1f, 1f);
            scrollbarRect.anchorMax = new Vector2(1f, 1f);
            // Anchored top right with a right-middle pivot, so this y centres the bar on the
            // viewport. With header 66 and viewport 286 that is -(66 + 143) = -209.
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.anchoredPosition =
                new Vector2(-ScrollbarInset, -(headerHeight + viewportHeight / 2f));
            scrollbarRect.sizeDelta = new Vector2(ScrollbarWidth, viewportHeight);

            scrollbarObject.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.4f);

            GameObject handleObject = new GameObject("Handle",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform handleRect = handleObject.transform as RectTransform;
            handleRect.SetParent(scrollbarRect, false);
            handleRect.anchorMin = new Vector2(0f, 0f);
            handleRect.anchorMax = new Vector2(1f, 1f);
            // The handle sits 1 in from the sides and 2 in from the ends of the track.
            handleRect.offsetMin = new Vector2(1f, 2f);
            handleRect.offsetMax = new Vector2(-1f, -2f);
            Image handleImage = handleObject.GetComponent<Image>();
            handleImage.color = BodyColor;

            Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            // Bottom to top matches verticalNormalizedPosition, where 1 is the top of the list.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            ColorBlock colors = scrollbar.colors;
            colors.normalColor = BodyColor;
            colors.highlightedColor = new Color(1f, 0.96f, 0.88f, 1f);
            colors.pressedColor = new Color(0.76f, 0.7f, 0.6f, 1f);
            colors.selectedColor = BodyColor;
            colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.8f);
            colors.fadeDuration = 0.1f;
            scrollbar.colors = colors;
            return scrollbar;
        }

        private float GetViewportHeight(float panelHeight)
        {
            // 360 - 66 - 8 = 286 for the smallest panel. The 160 floor only applies when the
            // header and padding take more than the rest, and then the viewport runs past the
            // bottom of the window.
            return Mathf.Max(MinViewportHeight,
                             panelHeight - headerHeight - BottomPadding);
        }

        // Sizes the window and the area under the header for one height and moves the scroll
        // bar next to it.
        private void ApplyHeight(float height)
        {
            // Stored first, so Refresh's comparison sees the new height and does not lay the
            // window out again.
            builtHeight = height;
            float viewportHeight = GetViewportHeight(height);

            root.GetComponent<RectTransform>().sizeDelta = new Vector2(PanelWidth, height);
            viewportRect.anchoredPosition = new Vector2(0f, -headerHeight);
            viewportRect.sizeDelta = new Vector2(PanelWidth, viewportHeight);
            contentRect.sizeDelta = new Vector2(PanelWidth, Mathf.Max(contentHeight, viewportHeight));
            scrollbarRect.anchoredPosition =
                new Vector2(-ScrollbarInset, -(headerHeight + viewportHeight / 2f));
            scrollbarRect.sizeDelta = new Vector2(ScrollbarWidth, viewportHeight);
        }

        // What the one button will do right now, in words for the tip box.
        private string RevealTip()
        {
            if (visibility.IsRevealing)
                return "Brings back the setup that was on before the reveal; anything ticked " +
                       "while the reveal was on is kept.";
            if (!visibility.AnyOptionChecked)
                return "Nothing is checked: the first press checks every option of the list " +
                       "instead.";
            return "Shows everything the checked options are hiding; the next press brings " +
                   "that exact setup back.";
        }

        // The on-screen reference of the shortcuts, a few to a line. Lines whose every
        // shortcut is unset are skipped.
        private string PluginHelpText()
        {
            List<string> lines = new List<string>();
            AddHelpLine(lines,
                (XRays.Instance.KeyPanel, "panel"),
                (XRays.Instance.KeyClose, "close"),
                (XRays.Instance.KeyHud, "hud"));
            AddHelpLine(lines,
                (XRays.Instance.KeyTerrain, "terrain"),
                (XRays.Instance.KeyWater, "water"),
                (XRays.Instance.KeyClouds, "clouds"));
            AddHelpLine(lines,
                (XRays.Instance.KeyMist, "mist"),
                (XRays.Instance.KeyPlayer, "player"),
                (XRays.Instance.KeyReveal, "reveal / restore"));
            AddHelpLine(lines,
                (XRays.Instance.KeyPick, "hide object under cursor"));
            AddHelpLine(lines,
                (XRays.Instance.KeyPickCategory, "whole category under the cursor"));
            return string.Join("\n", lines.ToArray());
        }

        // Joins the set shortcuts of a line with a "·"; skips lines whose every shortcut is
        // unset.
        private static void AddHelpLine(List<string> lines,
                                        params (ConfigEntry<KeyboardShortcut> Hotkey, string Label)[] hotkeys)
        {
            List<string> usable = new List<string>();
            foreach ((ConfigEntry<KeyboardShortcut> hotkey, string label) in hotkeys)
            {
                // Shortcuts equal to KeyboardShortcut.Empty are left out of the line.
                if (!hotkey.Value.Equals(KeyboardShortcut.Empty))
                    usable.Add(hotkey.Value + " : " + label);
            }
            // A line with no set shortcut adds nothing, not even an empty line.
            if (usable.Count > 0) lines.Add(string.Join("   ·   ", usable.ToArray()));
        }

        private void OnCategoryToggle(Category category, bool hidden) {
            visibility.SetCategory(category, hidden);
            Refresh();
        }

        // Persists the options ticked right now. The stored setup is not applied to
        // anything, not even as the game loads.
        private void OnSaveSetup()
        {
            plugin.SaveSetup();
        }

        // Applies the stored setup once, on this button only: never while the game loads.
        private void OnRestoreSetup()
        {
            plugin.RestoreSetup();
            Refresh();
        }

        // Master switch for the tooltips; once off, Tick takes every box away.
        private void OnTooltipsToggle(bool show)
        {
            plugin.ShowTooltips.Value = show;
        }

        // Every option of the panel at once: unchecked, and each checkbox re-read straight
        // away.
        private void OnRestoreAll()
        {
            visibility.RestoreAll();
            Refresh();
        }

        // The one button's whole behaviour lives in the object system (ToggleChecked): one
        // switch answering Hide / Reveal / Restore accordingly — the window only re-reads
        // what the checkboxes and the word on the button are saying.
        private void OnToggleReveal()
        {
            visibility.ToggleChecked();
            Refresh();
        }

        // Swaps the words of a button, leaving it alone when they are already shown.
        private static void SetButtonLabel(Button button, string label)
        {
            // true includes inactive children in the search.
            Text text = button != null ? button.GetComponentInChildren<Text>(true) : null;
            if (text != null && text.text != label) text.text = label;
        }

        // Checks every option at once. It sets every checkbox straight away as
        // well.
        private void OnHideAll()
        {
            visibility.HideAll();
            Refresh();
        }

        private Text MakeText(string content, float x, float y, float width, float height,
                              int fontSize, Color color, TextAnchor alignment, Font font,
                              bool rightAlign = false) {
            // Anchored to the top centre, so x is measured from the middle of the window and y
            // runs negative going down.
            GameObject go = GUIManager.Instance.CreateText(content, Parent, new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f), Vector2.zero, font, fontSize, color, true, Color.black,
                width, height, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            // Left-aligned rows grow to the right, right-aligned ones to the left, so long labels
            // and readouts do not stick into the neighbouring row.
            rt.pivot = rightAlign ? new Vector2(1f, 0.5f) : new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, y);
            Text text = go.GetComponent<Text>();
            text.alignment = alignment;

            // Text may run below its box, and wraps at the box's width.
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            return text;
        }

        // A Jötunn button in the game's standard button style (GUIManager.ApplyButtonStyle).
        private Button MakeButton(string label, float x, float y, float width, float height) {
            GameObject go = GUIManager.Instance.CreateButton(label, Parent, new Vector2(0.5f, 1f),
                new Vector2(0.5f, 1f), Vector2.zero, width, height);
            RectTransform rt = go.GetComponent<RectTransform>();
            // The right edge is the fixed point, so x gives where the button ends.
            rt.pivot = new Vector2(1f, 0.5f);
            rt.anchoredPosition = new Vector2(x, y);
            Button button = go.GetComponent<Button>();
            GUIManager.Instance.ApplyButtonStyle(button, LayerFontSize);
            return button;
        }

        // A Jötunn toggle (UI.Toggle).
        private Toggle MakeToggle(float x, float y, bool initial, Action<bool> onChanged)
        {
            GameObject go = GUIManager.Instance.CreateToggle(Parent, ToggleSize, ToggleSize);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 1f);
            rt.anchorMax = new Vector2(0.5f, 1f);
            // The left edge is the fixed point, so x is where the checkbox starts, like the
            // left-aligned texts.
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, y);

            Toggle toggle = go.GetComponent<Toggle>();
            // The initial state is set before the listener is added, so building the window never
            // runs the callback.
            toggle.SetIsOnWithoutNotify(initial);
            if (onChanged != null)
                toggle.onValueChanged.AddListener(value => onChanged(value));
            return toggle;
        }
    }
}
