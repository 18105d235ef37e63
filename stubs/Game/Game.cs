// Stand-in for the host game and its mod loader: it loads the plug-in, builds the HUD's health
// masks and plays the game's part from typed commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ACTUALSilksongMod;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using Needleforge;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public class Host
{
    public class Mask(GameObject gameObject)
    {
        public readonly GameObject GameObject = gameObject;
        public readonly Dictionary<string, Tk2dPlayAnimationWithEvents> Actions = [];
        public Tk2dPlayAnimationWithEvents? Running;
        public tk2dSpriteAnimator Animator => GameObject.GetComponent<tk2dSpriteAnimator>();
        public tk2dSpriteAnimator Idle => GameObject.transform.Find("Idle").gameObject.GetComponent<tk2dSpriteAnimator>();

        public void Enter(string clip)
        {
            Running = Actions[clip];
            Running.Finished = false;
            Running.OnEnter();
        }
    }

    const string Commands = "commands: scene NAME, flower, pickup, menu, close, equip, unequip, fractured N, hit N, heal N, maxup, wait S, tools, quit";
    public readonly GameObject PluginObject = new("Hiveblood Tool");
    public readonly List<Mask> Masks = [];
    public bool Running = true;
    readonly Transform health;
    int shown;

    public Host()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        PlayerData.instance = new PlayerData { health = 5, maxHealth = 5 };
        I18N.I18NPlugin.LoadLanguages(PluginObject.AddComponent<ACTUALSilksongModPlugin>());
        new GameObject("Hero").AddComponent<HeroController>();
        Transform? parent = null;
        foreach (var name in "_GameCameras/HudCamera/In-game/Anchor TL/Hud Canvas Offset/Hud Canvas/Health".Split('/'))
            parent = Child(name, parent).transform;
        health = parent!;
        for (var i = 0; i < 5; i++)
            AddMask();
        shown = 5;
        Appear();
    }

    void AddMask()
    {
        var mask = new Mask(Child(Masks.Count switch { 0 => "Health 1", 1 => "Health 2+", _ => "Health 2+(Clone)" }, health));
        mask.GameObject.AddComponent<tk2dSpriteAnimator>();
        Child("Idle", mask.GameObject.transform).AddComponent<tk2dSpriteAnimator>().Play("Health Idle");
        foreach (var clip in new[] { "Health Appear", "Health Break", "Health Refill", "Health Max Up" })
            mask.Actions[clip] = new Tk2dPlayAnimationWithEvents { Fsm = new Fsm { Owner = mask.GameObject }, clipName = new FsmString { Value = clip } };
        Masks.Add(mask);
    }

    static GameObject Child(string name, Transform? parent)
    {
        var child = new GameObject(name);
        child.transform.parent = parent!;
        return child;
    }

    void Appear() => Masks.ForEach(m => m.Enter("Health Appear"));

    // Masks lost since the last look break, lowest first; masks regained refill.
    void FollowHealth()
    {
        var now = PlayerData.instance.health;
        for (var i = now; i < shown; i++)
            Masks[i].Enter("Health Break");
        for (var i = shown; i < now; i++)
            Masks[i].Enter("Health Refill");
        shown = now;
    }

    CollectableItemPickup? Pickup => GameObject.Active.Select(o => o.GetComponent<CollectableItemPickup>()).FirstOrDefault(p => p != null);

    public string Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var number = words.Length > 1 && float.TryParse(words[1], out var n) ? n : 0;
        var hero = HeroController.instance;
        var output = new StringBuilder();
        switch (words.FirstOrDefault())
        {
            case "scene" when words.Length > 1:
                // Scene loads here destroy nothing, unlike Unity, where loading a scene drops the
                // old scene's objects, so the previous pickup is destroyed by hand.
                if (Pickup is { } old)
                    Object.Destroy(old.gameObject);
                SceneManager.LoadScene(words[1]);
                Appear();
                output.AppendLine(Pickup is { } pickup ? $"pickup at ({pickup.transform.position.x}, {pickup.transform.position.y})" : "no pickup");
                break;
            case "flower":
                PlayerData.instance.HasWhiteFlower = true;
                break;
            case "pickup":
                output.AppendLine(Pickup?.PickUp() is { } popup ? $"popup: {popup}" : "nothing to pick up");
                break;
            case "menu" or "close" or "equip" or "unequip":
                if (words[0] is "menu" or "close")
                    ToolItemManager.ActiveState = words[0] == "menu" ? ToolsActiveStates.InMenu : ToolsActiveStates.Active;
                else
                    NeedleforgePlugin.Tools.First(t => t.Name == "Hiveblood").Item.IsEquipped = words[0] == "equip";
                EventRegister.SendEvent("TOOL EQUIPS CHANGED");
                break;
            case "fractured":
                GlobalSettings.Gameplay.FracturedMaskTool.SavedData.AmountLeft = (int)number;
                break;
            case "hit":
                hero.TakeDamage((int)number);
                break;
            case "heal":
                hero.AddHealth((int)number);
                break;
            case "maxup":
                AddMask();
                PlayerData.instance.maxHealth++;
                PlayerData.instance.health++;
                shown++;
                Masks[^1].Enter("Health Max Up");
                break;
            case "wait":
                for (var frame = 0; frame < Math.Round(number * 60); frame++)
                {
                    Time.deltaTime = 1f / 60;
                    // Frames are stepped by hand at a fixed 1/60 s. Unity calls Update on every
                    // active MonoBehaviour each frame, but this loop calls only the hero's Update
                    // and the masks' running actions.
                    hero.Update();
                    foreach (var mask in Masks.Where(m => m.Running is { Finished: false }))
                        mask.Running!.OnUpdate();
                    FollowHealth();
                }
                break;
            case "tools":
                foreach (var tool in NeedleforgePlugin.Tools)
                    output.AppendLine($"{tool.Name} ({tool.Type}) \"{tool.DisplayName}\": {tool.Description} unlocked: {tool.Item.IsUnlocked}, equipped: {tool.IsEquipped}");
                break;
            case "quit":
                Object.Destroy(PluginObject);
                Running = false;
                return "";
            default:
                return Commands + "\n";
        }
        FollowHealth();
        output.AppendLine($"health {PlayerData.instance.health}/{PlayerData.instance.maxHealth}");
        for (var i = 0; i < Masks.Count; i++)
            output.AppendLine($"  mask {i + 1}: {Masks[i].Animator.CurrentClip?.name}{(Masks[i].Running is { Finished: false } ? " (running)" : "")}, Idle: {Masks[i].Idle.CurrentClip?.name}");
        return output.ToString();
    }
}

static class Program
{
    static void Main()
    {
        var host = new Host();
        while (host.Running)
            Console.Write(host.Run(Console.ReadLine() ?? "quit"));
    }
}
