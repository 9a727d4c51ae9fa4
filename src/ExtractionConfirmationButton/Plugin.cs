/*
 * Keeps the per-save choice of whether leaving a level needs a bulb pull, and installs the Harmony
 * patches and the network component that act on it. Three menu-action prefixes call LoadForLobby
 * with the save name before a solo, hosted or matchmade game starts. A choice made while no save
 * name exists is held as pending, and Update writes it to the config once a level runs and the
 * stats manager reports a save name. Other code reads UsesPullBulb, which is true only for the
 * master client or a solo player inside a level.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ExtractionConfirmationButton;

[BepInPlugin(Id, "Extraction Pull Bulb", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Id = "galsalin.extractionconfirmationbutton";
    private const string Version = "1.0.1";
    private const string ControlId = "telvoza.modcontrol";
    /// <summary>
    /// Cleared when patching fails or this plugin is destroyed, so the prefixes and BulbNetwork,
    /// which reach it through null-conditional calls, then do nothing.
    /// </summary>
    internal static Plugin Instance;
    /// <summary>
    /// Reads the stats manager's private current-save field, which Update uses to learn the save
    /// name once a level is running.
    /// </summary>
    private static readonly AccessTools.FieldRef<StatsManager, string> SaveName =
        AccessTools.FieldRefAccess<StatsManager, string>("saveFileCurrent");

    private Harmony harmony;
    private ConfigEntry<bool> defaultEnabled;
    private bool enabledForSave;
    /// <summary>
    /// Set when a choice was made without a save name; while it is set, enabledForSave is the value
    /// to keep and later store.
    /// </summary>
    private bool pendingSaveChoice;

    private void Awake()
    {
        Instance = this;
        defaultEnabled = Config.Bind("General", "Enabled", true,
            "Require a pull to confirm extraction when there is no per-save choice.");
        enabledForSave = defaultEnabled.Value;
        harmony = new Harmony(Id);
        try
        {
            harmony.PatchAll(typeof(Plugin).Assembly);
            gameObject.AddComponent<BulbNetwork>();
            Logger.LogInfo($"Extraction Pull Bulb {Version} loaded.");
        }
        catch (System.Exception exception)
        {
            // Undoing any patches already applied leaves the game unpatched rather than half
            // patched.
            harmony.UnpatchAll(harmony.Id);
            Instance = null;
            Logger.LogError($"Patches could not be installed; vanilla behavior retained. {exception}");
        }
    }

    private void OnDestroy()
    {
        harmony?.UnpatchAll(harmony.Id);
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void LoadForLobby(string saveFileName)
    {
        // A pending choice survives a call without a save name instead of being replaced by the
        // default.
        if (pendingSaveChoice && string.IsNullOrEmpty(saveFileName))
        {
            return;
        }
        enabledForSave = GetChoiceForSave(saveFileName);
        pendingSaveChoice = false;
    }

    /// <summary>
    /// Per-save entries count only when the plugin with ControlId is loaded; otherwise every save
    /// uses the global default. A stored -1 means never chosen and also falls back to the default,
    /// while 0 gives false and 1 gives true.
    /// </summary>
    public bool GetChoiceForSave(string saveFileName)
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ControlId))
        {
            return defaultEnabled.Value;
        }
        if (string.IsNullOrEmpty(saveFileName))
        {
            return pendingSaveChoice ? enabledForSave : defaultEnabled.Value;
        }
        int value = Config.Bind("Save choices", saveFileName, -1,
            "1 = require confirmation, 0 = automatic. Delete this entry to ask again.").Value;
        return value == -1 ? defaultEnabled.Value : value == 1;
    }

    public void SetCombinedChoice(bool enabled, string saveFileName)
    {
        enabledForSave = enabled;
        // Without a save name the choice cannot be keyed yet, so it stays in memory until Update
        // writes it.
        if (string.IsNullOrEmpty(saveFileName))
        {
            pendingSaveChoice = true;
            return;
        }
        // Binding an existing key returns the existing entry, so this overwrites an earlier choice
        // for the same save.
        Config.Bind("Save choices", saveFileName, -1,
            "1 = require confirmation, 0 = automatic. Delete this entry to ask again.").Value =
            enabled ? 1 : 0;
        Config.Save();
    }

    private void Update()
    {
        // Waits for a running level and a stats manager, the point at which a save name is
        // expected to be set.
        if (!pendingSaveChoice || !StatsManager.instance || !SemiFunc.RunIsLevel())
        {
            return;
        }
        string saveFileName = SaveName(StatsManager.instance);
        if (string.IsNullOrEmpty(saveFileName))
        {
            return;
        }
        SetCombinedChoice(enabledForSave, saveFileName);
        // SetCombinedChoice does not clear the flag when it has a name, so clearing it here makes
        // the write happen only once.
        pendingSaveChoice = false;
    }

    internal bool UsesPullBulb =>
        enabledForSave && SemiFunc.RunIsLevel() && SemiFunc.IsMasterClientOrSingleplayer();

    internal void ReportPull(string message, bool warning = false)
    {
        if (warning)
        {
            Logger.LogWarning(message);
        }
        else
        {
            Logger.LogInfo(message);
        }
    }
}

/// <summary>
/// Each prefix runs before its menu action starts the game, so the choice is loaded before any
/// level reads UsesPullBulb.
/// </summary>
[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.MenuActionSingleplayerGame))]
internal static class SoloSaveChoicePatch
{
    private static void Prefix(string saveFileName) => Plugin.Instance?.LoadForLobby(saveFileName);
}

[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.MenuActionHostGame))]
internal static class HostSaveChoicePatch
{
    private static void Prefix(string saveFileName) => Plugin.Instance?.LoadForLobby(saveFileName);
}

[HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.MenuActionRandomMatchmaking))]
internal static class MatchSaveChoicePatch
{
    private static void Prefix(string saveFileName) => Plugin.Instance?.LoadForLobby(saveFileName);
}
