using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace XRays
{
    // The settings panel's tips. One balloon follows the pointer, shown only while a tip-
    // bearing control is under it: a hover delay, then a short grace before hiding, which
    // keeps the balloon from flickering while the pointer is between controls.
    //
    // The text is made with Jotunn's GUIManager.CreateText.
    internal class Tooltip
    {
        /// <summary>
        /// Both delays are in seconds. At 60 fps the show delay is about 24 frames.
        /// </summary>
        private const float ShowDelay = 0.4f;
        private const float HideDelay = 0.15f;

        // Distance between the pointer and the balloon: right of and below the pointer,
        // flipped to the left or above where there is no room.
        private const float Gap = 10f;

        // The distance the balloon keeps from the panel's edges.
        private const float Margin = 6f;

        // The wrapping width of the text.
        private const float TextWidth = 320f;

        // The box is the text plus this much on each side.
        private const float PaddingX = 9f;

        private const float PaddingY = 6f;

        // The tip text's font size.
        private const int FontSize = 13;

        private readonly RectTransform area;
        private readonly RectTransform box;
        private readonly Text label;

        // What the pointer is currently over, whose text is what is to be shown.
        private GameObject hovered;

        private System.Func<string> source;
        private float wait;

        // Whether the balloon is up now (as opposed to counting down towards it).
        private bool shown;

        public Tooltip(RectTransform panel)
        {
            area = panel;

            GameObject tip = new GameObject("XRaysTip", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));

            box = tip.GetComponent<RectTransform>();
            box.SetParent(area, false);
            box.anchorMin = new Vector2(0.5f, 0.5f);
            box.anchorMax = new Vector2(0.5f, 0.5f);
            // With a top-left pivot, the position set in Place is the box's top-left corner. This
            // is why y is treated as the top edge there.
            box.pivot = new Vector2(0f, 1f);

            // No raycast target: the balloon is never in the way of the controls under it.
            Image background = tip.GetComponent<Image>();
            background.color = new Color(0.09f, 0.07f, 0.05f, 0.96f);
            background.raycastTarget = false;

            label = MakeText(tip.transform);
            label.raycastTarget = false;

            tip.SetActive(false);
        }

        // Gives a control its tip: shown while it is under the pointer. The plain string
        // is for controls with one fixed tip; the function is for tips that change.
        public void Attach(GameObject target, string text)
        {
            if (string.IsNullOrEmpty(text)) return;

            // The closure holds the string, so a fixed tip and a changing one go through the same
            // path.
            Attach(target, () => text);
        }

        public void Attach(GameObject target, System.Func<string> text)
        {
            if (target == null || text == null) return;

            EventTrigger trigger = target.GetComponent<EventTrigger>();

            // An existing trigger is reused and entries are appended to it, so attaching twice
            // gives a control two enter/exit pairs.
            if (trigger == null) trigger = target.AddComponent<EventTrigger>();

            EventTrigger.Entry enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            // Both handlers capture the target, so Leave can tell whose Exit arrived.
            enter.callback.AddListener((_) => Hover(target, text));
            trigger.triggers.Add(enter);

            EventTrigger.Entry exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener((_) => Leave(target));
            trigger.triggers.Add(exit);
        }

        // Nothing is hovered afterwards until the pointer enters a control again.
        public void Reset()
        {
            hovered = null;
            source = null;
            wait = 0f;

            Hide();
        }

        public void Tick(float deltaTime)
        {
            // A destroyed control reads as null, so its hover ends with it.
            bool alive = hovered != null;
            bool over = alive && source != null;
            // The source is read on every tick, so a changing tip updates while it is shown.
            string text = over ? source() : null;

            // Empty text counts as nothing hovered. A shown balloon then hides once the grace has
            // passed since the hover ended.
            if (string.IsNullOrEmpty(text))
            {
                if (shown)
                {
                    wait += deltaTime;

                    if (wait >= HideDelay) Hide();
                }

                return;
            }

            // The wait keeps counting while the balloon is shown but is compared only before
            // showing.
            wait += deltaTime;

            if (!shown)
            {
                if (wait < ShowDelay) return;

                Show();
            }

            // SetText comes first because Place reads the box size that SetText sets.
            SetText(text);
            Place();
        }

        private void Hover(GameObject target, System.Func<string> text)
        {
            hovered = target;
            source = text;
            wait = 0f;
        }

        private void Leave(GameObject target)
        {
            // Tracks the pointer only: moving straight from one control to the next makes
            // the new one's Enter arrive before the old one's Exit, and the old Exit must
            // not take the hover away with it.
            if (hovered != target) return;

            hovered = null;
            source = null;
            wait = 0f;
        }

        private void Show()
        {
            shown = true;
            box.SetAsLastSibling(); // over the controls, whatever is now hovered
            box.gameObject.SetActive(true);
        }

        private void Hide()
        {
            shown = false;
            box.gameObject.SetActive(false);
            label.text = string.Empty; // back for the next appearance to measure afresh
        }

        private void SetText(string text)
        {
            // The same text keeps the same size, so the measuring below is skipped.
            if (text == label.text) return;

            label.text = text;
            // The width is fixed before preferredHeight is read, since the wrapped height depends
            // on it.
            label.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, TextWidth);

            float height = Mathf.Ceil(label.preferredHeight);

            label.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
            // For example, a text height of 38 gives a box of 338 by 50.
            box.sizeDelta = new Vector2(TextWidth + 2 * PaddingX, height + 2 * PaddingY);
        }

        private void Place()
        {
            Vector2 pointer;

            // When the pointer cannot be mapped into the panel, the balloon stays where it was.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, Input.mousePosition, null, out pointer)) return;

            Rect bounds = area.rect;
            float width = box.sizeDelta.x;
            float height = box.sizeDelta.y;

            float x = pointer.x + Gap;
            // For example, with the pointer at x 200, width 338 and xMax 400: 210 + 338 passes
            // 394, so x becomes 200 - 10 - 338 = -148.
            if (x + width > bounds.xMax - Margin) x = pointer.x - Gap - width;

            float y = pointer.y - Gap;
            if (y - height < bounds.yMin + Margin) y = pointer.y + Gap;

            // The clamp runs after the flip, so a box that fits on neither side is pinned inside
            // the margins.
            x = Mathf.Clamp(x, bounds.xMin + Margin, bounds.xMax - Margin - width);
            y = Mathf.Clamp(y, bounds.yMin + Margin + height, bounds.yMax - Margin);

            // The box is anchored at the panel's centre, so its position is taken relative
            // to that centre.
            box.anchoredPosition = new Vector2(x - bounds.center.x, y - bounds.center.y);
        }

        private Text MakeText(Transform parent)
        {
            GameObject obj = Jotunn.Managers.GUIManager.Instance.CreateText(
                string.Empty,
                parent,
                new Vector2(0, 1),
                new Vector2(0, 1),
                Vector2.zero,
                Jotunn.Managers.GUIManager.Instance.AveriaSerif,
                FontSize,
                Panel.BodyColor,
                true,
                Color.black,
                TextWidth,
                19f,
                false);

            RectTransform rect = obj.GetComponent<RectTransform>();
            // A top-left pivot makes the padding offset from the box's top-left corner.
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(PaddingX, -PaddingY);

            Text text = obj.GetComponent<Text>();
            text.alignment = TextAnchor.MiddleLeft;
            // Vertical overflow lets preferredHeight report the full wrapped height, not a clipped
            // one.
            text.verticalOverflow = VerticalWrapMode.Overflow;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;

            return text;
        }
    }
}
