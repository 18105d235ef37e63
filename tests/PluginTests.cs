/*
 * Drives one shared Host with typed commands and checks what the loaded plug-in does, by reading
 * the tool list, the printed output, each mask's animators and PlayerData. The static constructor
 * builds that host, and with it the plug-in, before any test runs. Each test then starts from the
 * state the earlier ones left: the white flower set in Job2, the tool picked up in Job3, the sixth
 * mask added in Job5 and the tool equipped in Job6, which Job7 and Job8 rely on.
 */
using System.Text.Json;
using HarmonyLib;
using Needleforge;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace Tests;

// The plug-in's state is static, so every test drives the one host in name order; unloading comes last.
public class ByName : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.Name);
}

[TestCaseOrderer("Tests.ByName", "Tests")]
public class PluginTests
{
    static readonly Host host;

    // Loads the plug-in before the first test looks at it.
    static PluginTests() => host = new();

    static IEnumerable<string?> Clips => host.Masks.Select(m => m.Animator.CurrentClip?.name);
    static IEnumerable<string?> Idles => host.Masks.Select(m => m.Idle.CurrentClip?.name);
    /// <summary>
    /// Takes a 1-based mask number, so Clip(Health + 1) is the lowest lost mask. At 4/6 health it
    /// reads Masks[4], the fifth mask.
    /// </summary>
    static string? Clip(int mask) => host.Masks[mask - 1].Animator.CurrentClip?.name;
    static int Health => PlayerData.instance.health;

    [Fact]
    public void Job1_LoadingRegistersLockedToolWithIconAndLocalisedText()
    {
        var tool = NeedleforgePlugin.Tools.Single();
        var text = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText("languages/en.json"))!;
        Assert.Equal(5, Harmony.GetAllPatchedMethods().Count());
        Assert.Equal((16, 16), (tool.Sprite.texture.width, tool.Sprite.texture.height));
        Assert.Equal(("Hiveblood", ToolItemType.Blue, false), (tool.Name, tool.Type, tool.Item.IsUnlocked));
        // Resolves through the "Mods.<GUID>" sheet that LoadLanguages filled; without that sheet,
        // ToString would give "!!Sheet/Key!!" instead.
        Assert.Equal("Hiveblood", tool.DisplayName.ToString());
        Assert.Equal(text["HivebloodToolDesc"], tool.Description.ToString());
    }

    [Fact]
    public void Job2_SceneChangeSpawnsPickupInItsScenes()
    {
        // Neither scene gets a pickup until the white flower is held. Each scene command destroys
        // the old pickup first, so the printed position is the new scene's, formatted with the
        // invariant culture that Host sets.
        Assert.Contains("no pickup", host.Run("scene Bone_East_Weavehome"));
        Assert.Contains("no pickup", host.Run("scene Tut_01"));
        host.Run("flower");
        Assert.Contains("pickup at (155.325, 60)", host.Run("scene Bone_East_Weavehome"));
        Assert.Contains("pickup at (843.638, 712.567)", host.Run("scene Memory_Red"));
    }

    [Fact]
    public void Job3_PickupShowsPopupAndUnlocksTool()
    {
        host.Run("scene Memory_Red");
        // Memory_Red is reloaded so a fresh pickup exists; once it is picked up the tool is
        // unlocked, and reloading the scene spawns none.
        Assert.Contains("popup: Hiveblood", host.Run("pickup"));
        Assert.True(NeedleforgePlugin.Tools.Single().Item.IsUnlocked);
        Assert.Contains("no pickup", host.Run("scene Memory_Red"));
    }

    [Fact]
    public void Job4_ToolEquipsChangedSetsIdleClipsOutsideTheMenu()
    {
        host.Run("equip");
        // Equipping swaps every Idle child to the Hive clip. While the tools menu is open,
        // unequipping leaves that clip in place; closing the menu sends the event again and brings
        // back the plain clip.
        Assert.All(Idles, c => Assert.Equal("Hive Health Idle", c));
        host.Run("menu");
        host.Run("unequip");
        Assert.All(Idles, c => Assert.Equal("Hive Health Idle", c));
        host.Run("close");
        Assert.All(Idles, c => Assert.Equal("Health Idle", c));
    }

    [Fact]
    public void Job5_EquippedHealthClipsPlayHiveClips()
    {
        host.Run("unequip");
        host.Run("scene Tut_01");
        Assert.All(Clips, c => Assert.Equal("Health Appear", c));
        host.Run("equip");
        host.Run("scene Tut_01");
        Assert.All(Clips, c => Assert.Equal("Hive Health Appear", c));
        // The played clip is swapped, yet each action's clipName still names the plain clip.
        Assert.All(host.Masks, m => Assert.Equal("Health Appear", m.Actions["Health Appear"].clipName.Value));
        // maxup takes health from 5/5 to 6/6 and adds a sixth mask, which ends on the Hive refill
        // clip.
        host.Run("maxup");
        Assert.Equal("Hive Health Refill", Clips.Last());
        host.Run("fractured 0");
        host.Run("hit 1");
        host.Run("heal 1");
        Assert.Equal("Hive Health Refill", Clips.Last());
    }

    [Fact]
    public void Job6_HitArmsRecoveryByDamageOrFracturedUses()
    {
        host.Run("equip");
        host.Run("fractured 0");
        host.Run("heal 9");
        // heal 9 is capped at the maximum, so after hit 1 the mask at Health + 1 is the one just
        // lost.
        host.Run("hit 1");
        Assert.Equal("Hive Health Break", Clip(Health + 1));
        host.Run("heal 1");
        host.Run("hit 2");
        // After hit 2 the lower lost mask plays Recover1 and the upper one the Hive break.
        Assert.Equal(("Hive Health Recover1", "Hive Health Break"), (Clip(Health + 1), Clip(Health + 2)));
        host.Run("fractured 1");
        host.Run("hit 1");
        // With one fractured use left, the next hit still arms Recover1 on the lowest lost mask,
        // and the mask above it shows the plain empty clip.
        Assert.Equal(("Hive Health Recover1", "Health Empty"), (Clip(Health + 1), Clip(Health + 2)));
        host.Run("fractured 0");
    }

    [Fact]
    public void Job7_RecoveryPlaysRecover2ThenGivesOneMaskBack()
    {
        host.Run("heal 9");
        host.Run("hit 2");
        // Masks[Health] is the 0-based twin of Clip(Health + 1), the mask set recovering.
        var recovering = host.Masks[Health];
        // wait 5 steps 300 frames of 1/60 s; at that point the mask is still in Recover2.
        host.Run("wait 5");
        Assert.Equal("Hive Health Recover2", recovering.Animator.CurrentClip?.name);
        Assert.Equal("Hive Health Recover2", recovering.Running is { Finished: false } action ? action.expectedClip.name : null);
        host.Run("wait 5");
        Assert.Equal(PlayerData.instance.maxHealth - 1, Health);
        Assert.Equal("Hive Health Refill", recovering.Animator.CurrentClip?.name);
        // Ten more seconds bring no second mask back.
        host.Run("wait 10");
        Assert.Equal(PlayerData.instance.maxHealth - 1, Health);
    }

    [Fact]
    public void Job8_HeroHealedDropsPendingRecovery()
    {
        host.Run("heal 9");
        host.Run("hit 2");
        host.Run("wait 3");
        // Healing mid-recovery drops the pending recovery, so after this heal no further mask
        // returns.
        host.Run("heal 1");
        host.Run("wait 10");
        Assert.Equal(PlayerData.instance.maxHealth - 1, Health);
    }

    [Fact]
    public void Job9_DestroyingPluginUnsubscribesAndLogs()
    {
        var log = new StringWriter();
        Console.SetOut(log);
        host.Run("quit");
        // The level is padded to seven characters, so "Info" prints as "Info   ".
        Assert.Contains("[Info   :Hiveblood Tool] Plugin unloaded!", log.ToString());
        NeedleforgePlugin.Tools.Single().Item.IsUnlocked = false;
        // The tool is locked again and the flower is still held, as when Job2 saw pickups, yet
        // Memory_Red reports none once the plug-in is gone.
        Assert.Contains("no pickup", host.Run("scene Memory_Red"));
    }
}
