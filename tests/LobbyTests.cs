/*
 * Tests for the link button on the lobby menu page. They check where the button is placed, that
 * its label uses the Start button's font with its own glowing material, that it has its icon and a
 * see-through background, and that a click logs the URL it opens. They also check that the main
 * page gets no button, that reopening the lobby adds no second one, and that the label stands
 * alone when no icon is available.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ExtractionConfirmationButton.Tests;

public class LobbyTests
{
    [Fact]
    public void OpeningTheLobbyAddsTheLinkButtonBesideStart()
    {
        var log = World.Boot();
        var menu = MenuManager.Create();
        var lobby = menu.PageOpen(MenuPageIndex.Lobby);
        var button = lobby.GetComponentInChildren<Button>();
        // The button's grandparent is the lobby, so the button sits inside one container under the
        // page.
        Assert.Equal(lobby.transform, button.transform.parent.parent);
        var label = button.GetComponentInChildren<TextMeshProUGUI>();
        var start = lobby.GetComponent<MenuPageLobby>().startButton.GetComponentInChildren<TextMeshProUGUI>();
        Assert.Equal("TELVOZA DISCORD", label.text);
        Assert.Same(start.font, label.font);
        // Glow is turned on for the label's material but stays off for Start's, so the label must
        // have its own copy and not share Start's material.
        Assert.True(label.fontSharedMaterial.IsKeywordEnabled("GLOW_ON"));
        Assert.Equal(new Color32(88, 101, 242, 255), label.fontSharedMaterial.GetColor("_GlowColor"));
        Assert.False(start.fontSharedMaterial.IsKeywordEnabled("GLOW_ON"));
        Assert.Equal(Color.black, start.fontSharedMaterial.GetColor("_GlowColor"));
        // Exactly one image has a sprite: the icon. The button's own image has none.
        var icon = button.GetComponentsInChildren<Image>().Single(image => image.sprite);
        Assert.Equal("Discord icon", icon.sprite.name);
        // The button's background image has alpha 0, so only its label and icon show.
        Assert.Equal(0f, button.GetComponent<Image>().color.a);

        // Invoking onClick stands in for a click, and it must log the URL being opened.
        button.onClick.Invoke();
        Assert.Contains("Opening URL: https://community.example/invite", log.ToString());
    }

    [Fact]
    public void OnlyTheLobbyGetsTheButtonAndOnlyOnce()
    {
        World.Boot();
        var menu = MenuManager.Create();
        Assert.Null(menu.PageOpen(MenuPageIndex.Main).GetComponentInChildren<Button>());
        menu.PageOpen(MenuPageIndex.Lobby);
        // Opening the lobby twice must still leave a single button.
        Assert.Single(menu.PageOpen(MenuPageIndex.Lobby).GetComponentsInChildren<Button>());
    }

    [Fact]
    public void WithoutTheMainPagesIconTheButtonHasTextAlone()
    {
        World.Boot();
        // With discordIcon false, the main page has no icon for the button to copy, so the button
        // gets no icon child.
        var button = MenuManager.Create(discordIcon: false).PageOpen(MenuPageIndex.Lobby).GetComponentInChildren<Button>();
        Assert.Null(button.transform.Find("Discord icon"));
        Assert.Equal("TELVOZA DISCORD", button.GetComponentInChildren<TextMeshProUGUI>().text);
    }
}
