/*
 * Tests that the plugin, loaded by the chainloader into a fresh world from World.Boot, logs its
 * banner, installs its patches and adds BulbNetwork to the manager object. They also test that
 * when a plugin registered as the control plugin is present, a per-save choice in the config file
 * decides whether starting a save adds a PullBulb to the level's point, and that without it a
 * stored choice is ignored.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ExtractionConfirmationButton.Tests;

public class PluginTests
{
    [Fact]
    public void LoadingThroughTheChainloaderInstallsEveryPatch()
    {
        var log = World.Boot();
        Assert.Contains("[Info:Extraction Pull Bulb] Extraction Pull Bulb 1.0.1 loaded.", log.ToString());
        Assert.DoesNotContain("Patches could not be installed", log.ToString());
        Assert.NotNull(Chainloader.ManagerObject.GetComponent<BulbNetwork>());
        // The count pins how many distinct methods Harmony reports as patched, so adding or
        // dropping a patch target means changing 13.
        Assert.Equal(13, Harmony.GetAllPatchedMethods().Count());
    }

    [Fact]
    public void WithTheControlPluginEachMenuActionLoadsItsSavesChoice()
    {
        World.Boot(controlPlugin: true);
        var plugin = (Plugin)Chainloader.PluginInfos[Plugin.Id].Instance;
        plugin.SetCombinedChoice(false, "Save A");
        plugin.SetCombinedChoice(true, "Save B");
        // Save A is started through each of the three menu entry points, so each one has to honour
        // the stored choice.
        foreach (var start in new System.Action<string>[] { SemiFunc.MenuActionSingleplayerGame, SemiFunc.MenuActionHostGame, SemiFunc.MenuActionRandomMatchmaking })
        {
            start("Save A");
            // About six frames at 1/60 s let the level start before the point is checked.
            World.Run(0.1f);
            Assert.Null(Level.Point.GetComponent<PullBulb>());
        }
        SemiFunc.MenuActionSingleplayerGame("Save B");
        World.Run(0.1f);
        Assert.NotNull(Level.Point.GetComponent<PullBulb>());
        string file = File.ReadAllText(World.ConfigFile);
        // Carriage returns are stripped so the check holds under either line-ending style; false
        // is stored as 0 and true as 1.
        Assert.Contains("[Save choices]\nSave A = 0\nSave B = 1\n", file.Replace("\r", ""));
    }

    [Fact]
    public void AChoiceMadeWithoutASaveNameIsWrittenUnderTheNewSavesName()
    {
        World.Boot(controlPlugin: true);
        var plugin = (Plugin)Chainloader.PluginInfos[Plugin.Id].Instance;
        plugin.SetCombinedChoice(false, null);
        SemiFunc.MenuActionSingleplayerGame(null);
        World.Run(0.1f);
        Assert.Null(Level.Point.GetComponent<PullBulb>());
        // The private saveFileCurrent field holds the name the game gave the new save, and the
        // choice made under a null name is expected under that key.
        string save = AccessTools.FieldRefAccess<StatsManager, string>("saveFileCurrent")(StatsManager.instance);
        Assert.Contains($"{save} = 0", File.ReadAllText(World.ConfigFile));
    }

    [Fact]
    public void WithoutTheControlPluginAStoredChoiceIsIgnored()
    {
        // The config already says Save A = 0, but with no control plugin registered the bulb still
        // appears.
        World.Boot("[Save choices]\nSave A = 0\n");
        SemiFunc.MenuActionSingleplayerGame("Save A");
        World.Run(0.1f);
        Assert.NotNull(Level.Point.GetComponent<PullBulb>());
    }
}
