/*
 * Stand-in for the host game's menu: a manager holding a Main page, whose Discord button may show
 * an icon, and a Lobby page with its start button. Pages start hidden; PageOpen shows one and
 * returns it. A menu button writes its text into its label when it wakes.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum MenuPageIndex { Main, Lobby }

public sealed class MenuPageEntry
{
    public MenuPageIndex menuPageIndex;
    public GameObject menuPage;
}

public sealed class MenuManager : MonoBehaviour
{
    public static MenuManager instance;
    public List<MenuPageEntry> menuPages = new();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public MenuPage PageOpen(MenuPageIndex menuPageIndex)
    {
        var page = menuPages.Find(entry => entry.menuPageIndex == menuPageIndex)?.menuPage;
        if (!page) return null;
        page.SetActive(true);
        return page.GetComponent<MenuPage>();
    }

    /// <summary>
    /// Stand-in only: builds the menu. The start label's font material has a glow colour.
    /// </summary>
    public static MenuManager Create(bool discordIcon = true)
    {
        var manager = new GameObject("Menu", typeof(RectTransform), typeof(MenuManager)).GetComponent<MenuManager>();
        var main = manager.Page("Main page", MenuPageIndex.Main).AddComponent<MenuPageMain>();
        main.discordButton = Element(main.transform, "Discord button");
        var icon = Element(Element(main.discordButton.transform, "Animation").transform, "Image").AddComponent<Image>();
        if (discordIcon) icon.sprite = new Sprite { name = "Discord icon" };
        var lobby = manager.Page("Lobby page", MenuPageIndex.Lobby).AddComponent<MenuPageLobby>();
        lobby.startButton = Element(lobby.transform, "Start button");
        var label = Element(lobby.startButton.transform, "Label").AddComponent<TextMeshProUGUI>();
        label.font = new TMP_FontAsset { name = "Menu font" };
        label.fontStyle = FontStyles.Bold;
        label.fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Menu font material" };
        label.fontSharedMaterial.SetColor("_GlowColor", Color.black);
        lobby.startButton.AddComponent<MenuButton>().buttonTextString = "START";
        return manager;
    }

    private GameObject Page(string name, MenuPageIndex index)
    {
        var page = new GameObject(name, typeof(RectTransform));
        page.SetActive(false);
        page.transform.SetParent(transform, false);
        page.AddComponent<MenuPage>();
        menuPages.Add(new MenuPageEntry { menuPageIndex = index, menuPage = page });
        return page;
    }

    private static GameObject Element(Transform parent, string name)
    {
        var element = new GameObject(name, typeof(RectTransform));
        element.transform.SetParent(parent, false);
        return element;
    }
}

public class MenuPage : MonoBehaviour { }

public sealed class MenuPageMain : MonoBehaviour
{
    public GameObject discordButton;
}

public sealed class MenuPageLobby : MonoBehaviour
{
    public GameObject startButton;
}

public sealed class MenuSelectableElement : MonoBehaviour { }

public sealed class MenuSelectionBoxColor : MonoBehaviour
{
    public Color colorIdle;
    public Color colorMoving;
}

public sealed class MenuButton : MonoBehaviour
{
    public string buttonTextString;
    public RectTransform rectTransformSelection;
    public bool resizeButton = true;
    public bool customHoverArea;
    public bool customColors;
    public Color colorNormal;
    public Color colorHover;
    public Color colorClick;

    private void Awake()
    {
        var label = GetComponentInChildren<TextMeshProUGUI>(true);
        if (label) label.text = buttonTextString;
    }
}
