/*
 * Adds a collectible tool: it loads an icon from an embedded PNG, registers the tool with
 * Needleforge as locked, and spawns a pickup that unlocks it in two scenes. While the tool is
 * worn, Harmony hooks swap the HUD health clips for hive variants. A TakeHealth prefix records the
 * damage amount, and the hero's damage callback uses it to decide whether recovery is armed. The
 * next Health Break then starts a timer on that mask's animator, which the HeroController.Update
 * hook advances until it calls AddHealth(1). A HERO HEALED event clears that timer first.
 */
using BepInEx;
using UnityEngine;
using HutongGames.PlayMaker.Actions;
using System.Reflection;
using Needleforge;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Needleforge.Data;
using TeamCherry.Localization;
using UnityEngine.SceneManagement;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;
using UnityEngine.Events;
using HarmonyLib;
using System;

namespace ACTUALSilksongMod;

[BepInDependency("org.silksong-modding.i18n", BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency("io.github.needleforge", "0.10.0")]
[BepInPlugin(Id, "Hiveblood Tool", "1.0.0")]
public class ACTUALSilksongModPlugin : BaseUnityPlugin
{
    public const string Id = "modmaker.hiveblood";
    public static string Name => "Hiveblood Tool";
    public static string Version => "1.0.0";

    /// <summary>
    /// Assigned in Awake; until then LogError and LogInfo do nothing.
    /// </summary>
    private static ManualLogSource? logger = null;
    private static Harmony Harmony { get; } = new Harmony(Id);
    
    static Sprite? icon = null;
    static ToolData? tool = null;
    /// <summary>
    /// Copy of tool.IsEquipped, refreshed only outside the tool menu; the clip-swap hook reads it
    /// on every health animation it enters.
    /// </summary>
    static bool equipped = false;
    /// <summary>
    /// Amount passed to the latest PlayerData.TakeHealth call; the first Health Break after a hit
    /// resets it to 0, so later breaks from the same hit do not cancel the recovery that hit just
    /// started.
    /// </summary>
    static int healthTaken = 0;
    /// <summary>
    /// Pending recovery: the mask's animator, seconds elapsed since the timer started or since the
    /// switch to Recover2, and a flag set when Recover2 starts that the OnUpdate hook clears once.
    /// Null means no recovery is pending.
    /// </summary>
    private static (tk2dSpriteAnimator, float, bool)? recoveryAnimation = null;
    /// <summary>
    /// Set by DamageTaken and consumed by the first Health Break that finds an animator.
    /// </summary>
    static bool shouldRecover = false;
    /// <summary>
    /// Read once, when this class's statics initialize.
    /// </summary>
    static ToolItem fractured = GlobalSettings.Gameplay.FracturedMaskTool;

    static void LogError(string message) => logger?.LogError(message);
    static void LogInfo (string message) => logger?.LogInfo (message);
    
    internal static class Shiny
    {
        // creates a shiny pogo "collectable" that gives you an item when collected
        public static GameObject Spawn(
            string messageText,                     // text to show in the popup, can't be translated
            Sprite sprite,                          // sprite to show in the popup
            System.Action onGet,                    // callback to run when collected
            bool instant = false                    // true if the collectable should be instantly collectable
        )
        {
            // A fresh saved item holds the popup text, sprite and callback for this pickup only.
            var saved = ScriptableObject.CreateInstance<CustomSavedItem>();
            saved.MessageText = messageText;
            saved.DisplaySprite = sprite;
            saved.OnGet = onGet;
            var prefab = instant
                ? GlobalSettings.Gameplay.CollectableItemPickupInstantPrefab
                : GlobalSettings.Gameplay.CollectableItemPickupPrefab;
            var pickup = Object.Instantiate(prefab);
            pickup.SetItem(saved, false);
            return pickup.gameObject;
        }

        // item that gets bound to a shiny pogo
        private class CustomSavedItem : SavedItem, ICollectableUIMsgItem
        {
            public string MessageText = "";
            public Sprite? DisplaySprite = null;
            public System.Action? OnGet = null;

            float ICollectableUIMsgItem.GetUIMsgIconScale() => 1;
            string ICollectableUIMsgItem.GetUIMsgName() => MessageText;
            bool ICollectableUIMsgItem.HasUpgradeIcon() => false;
            Sprite ICollectableUIMsgItem.GetUIMsgSprite() => DisplaySprite;
            Object IUIMsgPopupItem.GetRepresentingObject() => this;
            /// <summary>
            /// CanGetMore always returns true; Get ignores showPopup and only runs the callback.
            /// </summary>
            public override bool CanGetMore() => true;
            public override void Get(bool showPopup = true) => OnGet?.Invoke();
        }
    }
    
    /// <summary>
    /// Searches the HUD health object's children for the mask objects ("Health 1", "Health 2+" and
    /// its clones) and returns their distinct animators. With idle set, it uses each mask's "Idle"
    /// child instead. It returns an empty list when the HUD path is not found.
    /// </summary>
    static List<tk2dSpriteAnimator> HealthAnimators(bool idle)
    {
        var health = GameObject.Find("_GameCameras/HudCamera/In-game/Anchor TL/Hud Canvas Offset/Hud Canvas/Health");
        if (health is null)
            return [];

        List<tk2dSpriteAnimator> possibleAnimators = [];
        foreach (Transform child in health.transform)
        {
            if (child.name != "Health 1" && child.name != "Health 2+" && !child.name.StartsWith("Health 2+(Clone)"))
                continue;
            
            Transform? toUse;
            if (idle)
            {
                var idleTransform = child.Find("Idle");
                if (idleTransform is null)
                    continue;
                toUse = idleTransform;
            }
            else toUse = child;
            
            if (!toUse.TryGetComponent<tk2dSpriteAnimator>(out var animator))
                continue;
            
            // A mask can be seen twice, so duplicates are skipped.
            if (animator == null || possibleAnimators.Contains(animator))
                continue;
            
            possibleAnimators.Add(animator);
        }
        return possibleAnimators;
    }
    
    private void Awake()
    {
        logger = Logger;
        LogInfo("Plugin initialized!");
        
        // patches
        Harmony.PatchAll();
        
        // create the tool UI
        using var imageStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ACTUALSilksongMod.Resources.Images.Hiveblood.png");
        // An early return leaves icon and tool null, so the scene handler and the equip handler
        // both do nothing.
        if (imageStream is null)
        {
            LogError("Plugin failed to load, couldn't load tool icon!");
            return;
        }
        var bytes = new byte[imageStream.Length];
        imageStream.Read(bytes, 0, bytes.Length);
        // The 2x2 size is temporary: LoadImage replaces the texture's size with the PNG's own.
        var texture = new Texture2D(2, 2, TextureFormat.RG32, false);
        texture.LoadImage(bytes);
        // The sprite is the full texture, with a centred pivot and 108 pixels per unit.
        icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 108);
        tool = NeedleforgePlugin.AddTool(
            "Hiveblood",
            ToolItemType.Blue,
            new LocalisedString("Mods.modmaker.hiveblood", "HivebloodTool"),
            new LocalisedString("Mods.modmaker.hiveblood", "HivebloodToolDesc"),
            icon
        );
        // The tool stays locked until its pickup is collected.
        tool.UnlockedAtStart = false;
        
        // subscribe to various events
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
        // Events are registered on the plugin's own GameObject; OnDestroy unregisters the same
        // three handlers.
        EventRegister.GetRegisterGuaranteed(gameObject, "TOOL EQUIPS CHANGED").ReceivedEvent += OnToolEquipsChanged;
        EventRegister.GetRegisterGuaranteed(gameObject, "HERO HEALED").ReceivedEvent += OnOtherHeal;
        
        LogInfo("Plugin loaded!");
    }

    private void OnDestroy()
    {
        SceneManager.activeSceneChanged -= OnActiveSceneChanged;
        EventRegister.GetRegisterGuaranteed(gameObject, "TOOL EQUIPS CHANGED").ReceivedEvent -= OnToolEquipsChanged;
        EventRegister.GetRegisterGuaranteed(gameObject, "HERO HEALED").ReceivedEvent -= OnOtherHeal;
            
        LogInfo("Plugin unloaded!");
    }

    private void OnActiveSceneChanged(Scene from, Scene to)
    {
        // A null tool or item counts as unlocked, so no pickup spawns once the tool is owned or
        // was never created.
        if (icon == null || (tool?.Item?.IsUnlocked ?? true))
            return;

        Vector3? shinyPosition = null;
        switch (to.name)
        {
            case "Bone_East_Weavehome":
                // In Bone_East_Weavehome the pickup appears only if the player has the white
                // flower.
                if (PlayerData.instance.HasWhiteFlower)
                    shinyPosition = new Vector3(155.325f, 60f);
                break;
            case "Memory_Red":
                shinyPosition = new Vector3(843.638f, 712.567f);
                break;
        }
        
        if (!shinyPosition.HasValue)
            return;
        
        var shiny = Shiny.Spawn("Hiveblood", icon, () => tool!.Item.Unlock());
        shiny.transform.position = shinyPosition.Value;
        shiny.SetActive(true);
        // Lets the pickup show even if its own existence check would hide it.
        shiny.GetComponent<CollectableItemPickup>().ignoreCanExist = true;
    }
    
    void OnToolEquipsChanged()
    {
        if (tool is null)
            return;

        // Inside the tool menu the old value is kept, but the idle clip is still re-applied to
        // every idle animator.
        if (ToolItemManager.ActiveState != ToolsActiveStates.InMenu)
            equipped = tool.IsEquipped;
        var clip = equipped ? "Hive Health Idle" : "Health Idle";
        foreach (var animator in HealthAnimators(true))
        {
            if (!animator.IsPlaying(clip))
                animator.Play(clip);
        }
    }

    static void DamageTaken()
    {
        // Recovery is armed when the recorded damage exceeds 1 or the fractured-mask tool has uses
        // left. For example, 1 damage with AmountLeft 0 gives false, and 2 damage gives true.
        shouldRecover = healthTaken > 1 || fractured.SavedData.AmountLeft > 0;
    }

    void OnOtherHeal()
    {
        // Any HERO HEALED event drops the pending recovery, so the Update hook stops counting.
        recoveryAnimation = null;
    }

    [HarmonyPatch(typeof(PlayerData), nameof(PlayerData.TakeHealth))]
    internal class TakeHealthPatch
    {
        [HarmonyPrefix]
        static void HarmonyPrefix(PlayerData __instance, int amount)
        {
            // Runs before TakeHealth, so the amount is already stored when OnTakenDamage invokes
            // DamageTaken.
            ACTUALSilksongModPlugin.healthTaken = amount;
        }
    }

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.Awake))]
    internal class SubscribeDamageTaken
    {
        [HarmonyPostfix]
        static void HarmonyPostfix(HeroController __instance)
        {
            // Subscribes on each HeroController Awake, so DamageTaken runs on every damage
            // callback of that hero.
            __instance.OnTakenDamage += ACTUALSilksongModPlugin.DamageTaken;
        }
    }

    [HarmonyPatch(typeof(Tk2dPlayAnimationWithEvents), nameof(Tk2dPlayAnimationWithEvents.OnEnter))]
    internal class ChangeClips
    {
        [HarmonyPrefix]
        static void HarmonyPrefix(Tk2dPlayAnimationWithEvents __instance, out string __state)
        {
            var name = __instance.clipName.Value;
            // The original clip name is handed to RestoreNames, which puts it back after OnEnter.
            __state = name;
            if (!ACTUALSilksongModPlugin.equipped)
                return;

            switch (name)
            {
                case "Health Appear":
                    __instance.clipName.Value = "Hive Health Appear";
                    break;
                case "Health Refill":
                    __instance.clipName.Value = "Hive Health Refill";
                    break;
                case "Health Max Up":
                    __instance.clipName.Value = "Hive Health Refill";
                    break;
                case "Health Break":
                    // Only the first break after a TakeHealth call gets here. It ends any older
                    // recovery by setting that animator to "Health Empty", then may start a new
                    // one below.
                    if (ACTUALSilksongModPlugin.healthTaken != 0)
                    {
                        ACTUALSilksongModPlugin.healthTaken = 0;
                        switch (ACTUALSilksongModPlugin.recoveryAnimation)
                        {
                            case var (animator, _, _) when animator is not null:
                                animator.Play("Health Empty");
                                ACTUALSilksongModPlugin.recoveryAnimation = null;
                                break;
                        }
                    }

                    var obj = __instance.Fsm.GetOwnerDefaultTarget(__instance.gameObject);
                    if (obj is not null)
                    {
                        var animator = obj.GetComponent<tk2dSpriteAnimator>();
                        if (animator is not null)
                        {
                            // Consuming the flag means only one mask per hit starts recovering;
                            // for example, with 2 damage the first break plays Recover1 and the
                            // second plays Hive Health Break.
                            if (ACTUALSilksongModPlugin.shouldRecover)
                            {
                                ACTUALSilksongModPlugin.shouldRecover = false;
                                ACTUALSilksongModPlugin.recoveryAnimation = (animator, 0f, false);
                                __instance.clipName.Value = "Hive Health Recover1";
                            }
                            else
                            {
                                __instance.clipName.Value = "Hive Health Break";
                            }
                        }
                    }
                    break;
            }
        }

        [HarmonyPostfix]
        static void RestoreNames(Tk2dPlayAnimationWithEvents __instance, string __state)
        {
            // Restores the FSM action's clip name after OnEnter, so the next entry finds the
            // original name again.
            __instance.clipName.Value = __state;
        }
    }

    [HarmonyPatch(typeof(HeroController), nameof(HeroController.Update))]
    internal class HivebloodUpdate
    {
        [HarmonyPostfix]
        static void HarmonyPostfix(HeroController __instance)
        {
            switch (ACTUALSilksongModPlugin.recoveryAnimation)
            {
                case var (animator, elapsed, alerted) when animator is not null:
                    // Timer example: at 5.02 s it switches to Recover2 and keeps 0.02 s; about
                    // 4.98 s later, Recover1 is no longer playing, so health is added.
                    elapsed += Time.deltaTime;
                    if (elapsed < 5f)
                    {
                        ACTUALSilksongModPlugin.recoveryAnimation = (animator, elapsed, alerted);
                        break;
                    }
                    else if (animator.IsPlaying("Hive Health Recover1"))
                    {
                        // The flag set here makes the OnUpdate hook re-target its expected clip.
                        animator.Play("Hive Health Recover2");
                        elapsed -= 5f;
                        alerted = true;
                        ACTUALSilksongModPlugin.recoveryAnimation = (animator, elapsed, alerted);
                    }
                    else
                    {
                        // Also reached at the first 5 s check if Recover1 has already stopped
                        // playing. The tuple is not cleared here.
                        __instance.AddHealth(1);
                    }
                    break;
            }
        }
    }

    [HarmonyPatch(typeof(Tk2dPlayAnimationWithEvents), nameof(Tk2dPlayAnimationWithEvents.OnUpdate))]
    internal class ChangeExpectedClip
    {
        [HarmonyPrefix]
        static void HarmonyPrefix(Tk2dPlayAnimationWithEvents __instance)
        {
            switch (ACTUALSilksongModPlugin.recoveryAnimation)
            {
                // Only the action driving the recovering animator is changed, and only once per
                // switch: its expected clip becomes Recover2, the clip the Update hook just
                // started.
                case (var animator, var elapsed, true) when animator is not null && __instance._sprite == animator:
                    ACTUALSilksongModPlugin.recoveryAnimation = (animator, elapsed, false);
                    __instance.expectedClip = animator.GetClipByName("Hive Health Recover2");
                    break;
            }
        }
    }
}
