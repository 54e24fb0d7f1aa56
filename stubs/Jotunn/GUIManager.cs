// Stand-in for Jötunn (Jotunn.Main and Jotunn.Managers.GUIManager): the GUI canvas and the
// factories the plug-in builds its panel with, making plain Unity UI objects under the parent.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager instance;

        public static GUIManager Instance
        {
            get { return instance ?? (instance = new GUIManager()); }
        }

        // Null until the GUI is made.
        public static GameObject CustomGUIFront { get; private set; }

        public static event Action OnCustomGUIAvailable;

        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f, 1f);

        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");

        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        // For the host: (re)makes the GUI canvas and raises OnCustomGUIAvailable, as the library
        // does when the game loads a scene.
        public static void MakeCustomGUI()
        {
            if (CustomGUIFront != null)
            {
                UnityEngine.Object.Destroy(CustomGUIFront);
            }
            GameObject front = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
            RectTransform rect = (RectTransform)front.transform;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = new Vector2(Screen.width, Screen.height);
            CustomGUIFront = front;
            OnCustomGUIAvailable?.Invoke();
        }

        // Blocking frees the cursor for the GUI; releasing locks it to the game again.
        public static void BlockInput(bool block)
        {
            Cursor.lockState = block ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = block;
        }

        /// <summary>
        /// draggable is ignored here and the panel is a plain Image. Jötunn makes the panel
        /// draggable with the mouse when draggable is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, bool draggable)
        {
            return Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(CanvasRenderer), typeof(Image));
        }

        /// <summary>
        /// outline, outlineColor and addContentSizeFitter are ignored here. Jötunn adds an Outline
        /// and a ContentSizeFitter to the text when they are set.
        /// </summary>
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Make("Text", parent, anchorMin, anchorMax, position, width, height, typeof(CanvasRenderer), typeof(Text));
            Text label = go.GetComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return go;
        }

        // A Button with a child Text holding the label.
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            GameObject go = Make("Button", parent, anchorMin, anchorMax, position, width, height, typeof(CanvasRenderer), typeof(Image), typeof(Button));
            go.GetComponent<Button>().targetGraphic = go.GetComponent<Image>();
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white, false, Color.black, width, height, false)
                .GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            GameObject go = Make("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, typeof(Toggle));
            GameObject background = Make("Background", go.transform, Vector2.zero, Vector2.one, Vector2.zero, width, height, typeof(CanvasRenderer), typeof(Image));
            go.GetComponent<Toggle>().targetGraphic = background.GetComponent<Image>();
            return go;
        }

        public void ApplyButtonStyle(Button button, int fontSize)
        {
            Text label = button.GetComponentInChildren<Text>(true);
            if (label != null)
            {
                label.fontSize = fontSize;
                label.font = AveriaSerifBold;
            }
        }

        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height, params Type[] components)
        {
            Type[] types = new Type[components.Length + 1];
            types[0] = typeof(RectTransform);
            components.CopyTo(types, 1);
            GameObject go = new GameObject(name, types);
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
