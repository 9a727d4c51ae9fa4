/*
 * Adds a link button beside the start button on the lobby menu page that opens a fixed HTTPS
 * invite address in the browser. A Harmony postfix on MenuManager.PageOpen builds it once per page
 * from new UI objects. It copies the font from the start button's label and, when found, the icon
 * sprite from the main menu page. LobbyDiscordGlow gives the label a glowing copy of its font
 * material and destroys that copy together with the button.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiteVik.Lobby;

internal sealed class LobbyDiscordGlow : MonoBehaviour
{
    private Material material;

    /// <summary>
    /// Works on a copy, so the shared font material used by the start button and other labels gets
    /// no glow; fonts whose material lacks the glow property are left unchanged.
    /// </summary>
    internal void Apply(TextMeshProUGUI label, Color glow)
    {
        Material source = label.fontSharedMaterial;
        if (!source || !source.HasProperty("_GlowColor"))
        {
            return;
        }
        material = new Material(source);
        material.EnableKeyword("GLOW_ON");
        material.SetColor("_GlowColor", glow);
        material.SetFloat("_GlowInner", 0.05f);
        material.SetFloat("_GlowOuter", 0.2f);
        label.fontSharedMaterial = material;
        // Extra padding gives the glow room so it is not cut off at the glyph edges.
        label.extraPadding = true;
    }

    private void OnDestroy()
    {
        if (material)
        {
            Destroy(material);
        }
    }
}

[HarmonyPatch(typeof(MenuManager), nameof(MenuManager.PageOpen))]
internal static class LobbyDiscordFeedback
{
    private const string InviteUrl = "https://community.example/invite";
    private const string HolderName = "telvoza Discord Feedback";
    private const string Label = "TELVOZA DISCORD";
    private static readonly Color32 Blurple = new Color32(88, 101, 242, 255);
    private static readonly Color32 LightBlurple = new Color32(224, 227, 255, 255);

    /// <summary>
    /// Priority.Last runs this after other postfixes on PageOpen.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(MenuPageIndex menuPageIndex, MenuPage __result)
    {
        // Skips other pages, a missing page, a page that already has the holder (so reopening adds
        // no second button) and any address that is not absolute HTTPS.
        if (menuPageIndex != MenuPageIndex.Lobby || !__result ||
            __result.transform.Find(HolderName) ||
            !System.Uri.TryCreate(InviteUrl, System.UriKind.Absolute, out System.Uri invite) ||
            invite.Scheme != System.Uri.UriSchemeHttps)
        {
            return;
        }

        MenuPageLobby lobby = __result.GetComponent<MenuPageLobby>();
        TextMeshProUGUI startLabel =
            lobby && lobby.startButton
                ? lobby.startButton.GetComponentInChildren<TextMeshProUGUI>(true) : null;
        if (!startLabel)
        {
            return;
        }

        // Built while inactive, so the added components first enable at SetActive(true), after all
        // their fields are set.
        var holder = new GameObject(HolderName, typeof(RectTransform)) { layer = __result.gameObject.layer };
        holder.SetActive(false);
        var row = (RectTransform)holder.transform;
        row.SetParent(__result.transform, false);
        // Anchored to the middle of the right edge and offset left and down from it.
        row.anchorMin = row.anchorMax = new Vector2(1f, 0.5f);
        row.anchoredPosition = new Vector2(-188.24f, -152f);
        row.sizeDelta = new Vector2(114f, 23f);
        try
        {
            holder.AddComponent<MenuSelectableElement>();
            var selectionColors = holder.AddComponent<MenuSelectionBoxColor>();
            selectionColors.colorIdle = new Color32(45, 37, 115, 191);
            selectionColors.colorMoving = Blurple;

            RectTransform button = CreateChild(row, "Discord feedback button");
            Image background = button.gameObject.AddComponent<Image>();
            background.color = Color.clear;
            background.raycastTarget = false;
            Button uiButton = button.gameObject.AddComponent<Button>();
            uiButton.targetGraphic = background;
            uiButton.transition = Selectable.Transition.None;
            // Navigation None keeps keyboard and controller navigation from landing on it.
            uiButton.navigation = new Navigation { mode = Navigation.Mode.None };
            uiButton.onClick.AddListener(() => Application.OpenURL(invite.AbsoluteUri));

            RectTransform textRow = CreateChild(button, "Label");
            var label = textRow.gameObject.AddComponent<TextMeshProUGUI>();
            label.font = startLabel.font;
            label.fontSharedMaterial = startLabel.fontSharedMaterial;
            label.fontSize = 15f;
            label.fontStyle = startLabel.fontStyle;
            label.color = Blurple;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;

            Sprite discordIcon = FindDiscordIcon();
            if (discordIcon)
            {
                // With an icon, the label is shifted 20 right and 2 down, and the icon sits 28
                // left of centre.
                textRow.offsetMin = new Vector2(20f, -2f);
                textRow.offsetMax = new Vector2(0f, -2f);
                RectTransform icon = CreateChild(button, "Discord icon");
                icon.anchorMin = icon.anchorMax = new Vector2(0.5f, 0.5f);
                icon.anchoredPosition = new Vector2(-28f, 0f);
                icon.sizeDelta = new Vector2(14f, 14f);
                var image = icon.gameObject.AddComponent<Image>();
                image.sprite = discordIcon;
                image.preserveAspect = true;
                image.raycastTarget = false;
            }

            holder.AddComponent<LobbyDiscordGlow>().Apply(label, Blurple);

            MenuButton linkButton = button.gameObject.AddComponent<MenuButton>();
            linkButton.buttonTextString = Label;
            linkButton.rectTransformSelection = row;
            linkButton.resizeButton = false;
            linkButton.customHoverArea = true;
            linkButton.customColors = true;
            linkButton.colorNormal = Blurple;
            linkButton.colorHover = LightBlurple;
            linkButton.colorClick = Color.white;
            holder.SetActive(true);
        }
        catch (System.Exception exception)
        {
            // Destroying the holder leaves no half-built button, and a later open retries because
            // no holder is found.
            Object.Destroy(holder);
            Debug.LogError($"telvoza could not add the Discord feedback button: {exception}");
        }
    }

    private static Sprite FindDiscordIcon()
    {
        // Any missing link in this chain yields null, and the button is then shown with text only.
        MenuPageMain main = MenuManager.instance.menuPages
            .Find(page => page.menuPageIndex == MenuPageIndex.Main)
            ?.menuPage?.GetComponent<MenuPageMain>();
        return main?.discordButton?.transform.Find("Animation/Image")?.GetComponent<Image>()?.sprite;
    }

    private static RectTransform CreateChild(RectTransform parent, string name)
    {
        // The new child fills its parent with zero offsets and shares its layer.
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer }.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return rect;
    }
}
