// Stand-in for the game's classes: the singletons the plug-in reads and drives, each set in its
// Awake, in the global namespace as in the game. Only the state the plug-in reads is kept.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ClutterSystem : MonoBehaviour
{
    public static ClutterSystem instance;

    private void Awake()
    {
        instance = this;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public MeshRenderer m_clouds;
    public MeshRenderer m_rainClouds;
    public MeshRenderer m_rainCloudsDownside;

    private void Awake()
    {
        instance = this;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    public GameObject m_rootObject;
    public bool m_userHidden;

    private void Awake()
    {
        instance = this;
    }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public GameObject m_hudRoot;

    private void Awake()
    {
        instance = this;
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool m_focused;

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus()
    {
        return m_focused;
    }
}

// The pause menu. Show, Hide and UpdateNavigation are kept out of line, so Harmony's patches on
// them take.
public class Menu : MonoBehaviour
{
    public static Menu instance;

    public Transform m_root;
    public Button m_settingsButton;

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_root != null && instance.m_root.gameObject.activeSelf;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show()
    {
        m_root.gameObject.SetActive(true);
        UpdateNavigation();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_root.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateNavigation()
    {
        // The buttons of the Settings column are linked up and down in their order.
        Button[] column = m_settingsButton.transform.parent.GetComponentsInChildren<Button>();
        for (int i = 0; i < column.Length; i++)
        {
            Navigation navigation = column[i].navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = i > 0 ? column[i - 1] : null;
            navigation.selectOnDown = i + 1 < column.Length ? column[i + 1] : null;
            column[i].navigation = navigation;
        }
    }
}

// The game's console; the host opens it by setting the flag.
public class Console : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible()
    {
        return m_visible;
    }
}

// The game's popups; the host shows one for a frame by setting the flag.
public class UnifiedPopup : MonoBehaviour
{
    public static bool m_visibleThisFrame;

    public static bool WasVisibleThisFrame()
    {
        return m_visibleThisFrame;
    }
}
