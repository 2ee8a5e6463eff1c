/*
 * Entry point that BepInEx creates. Awake binds each setting to a key in the plug-in's .cfg under
 * a section, with a default and a description. It keeps the ConfigEntry objects in static fields
 * that the rest of the mod reads. Then it applies every Harmony patch in this assembly, plus the
 * patch set up by Patches.PatchTerminalBuyHandler.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace RenleVia;

// The plug-in the game loads: binds the settings from its .cfg and patches the game.
[BepInPlugin(Guid, "ImPost", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// BepInEx names the settings file after this GUID, so a new GUID starts from a fresh .cfg. The
    /// same string is also the Harmony instance's id.
    /// </summary>
    internal const string Guid = "draviVo.RenleVia";

    internal static ManualLogSource Log;
    internal static ConfigEntry<Language> Lang;
    internal static ConfigEntry<Key> AppKey;
    internal static ConfigEntry<bool> SmsEnabled;
    internal static ConfigEntry<string> SmsText;
    internal static ConfigEntry<float> CourierDelay;
    internal static ConfigEntry<float> HeightOffset;
    internal static ConfigEntry<float> Rotation;
    internal static ConfigEntry<float> Scale;
    internal static ConfigEntry<bool> DebugLogging;

    private void Awake()
    {
        // Log is filled first so that anything running later in Awake, patches included, can log
        // through the static field.
        Log = Logger;
        Lang = Config.Bind("General", "Language", Language.English, "Language of the mod's texts: English or Polish.");
        AppKey = Config.Bind("General", "AppKey", Key.P, "Key that opens and closes the ImPost phone app.");
        SmsEnabled = Config.Bind("SMS", "SmsEnabled", true, "Send an SMS with the pickup code when a parcel is put in its locker.");
        SmsText = Config.Bind("SMS", "SmsText", "", "Text of the SMS; empty for the default. {code} (or {kod}) is replaced by the pickup code.");
        CourierDelay = Config.Bind("Delivery", "CourierDelay", 10f, "Seconds from placing an order until the courier can take it.");
        HeightOffset = Config.Bind("Model", "HeightOffset", 0f, "Raises the locker model by this much (model metres).");
        Rotation = Config.Bind("Model", "Rotation", 0f, "Turns the locker model by this many degrees.");
        Scale = Config.Bind("Model", "Scale", 1f, "Size of the locker model.");
        DebugLogging = Config.Bind("Debug", "DebugLogging", false, "Log the dropship's hierarchy and the fonts found.");

        var harmony = new Harmony(Guid);
        harmony.PatchAll(typeof(Plugin).Assembly);
        // The terminal buy handler gets its own patch call, made with the same Harmony instance
        // after PatchAll.
        Patches.PatchTerminalBuyHandler(harmony);

        Log.LogInfo("ImPost loaded.");
    }
}
