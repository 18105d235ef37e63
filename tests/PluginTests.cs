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

    [Fact]
    public void Job1_LoadingRegistersLockedToolWithIconAndLocalisedText()
    {
        var tool = NeedleforgePlugin.Tools.Single();
        var text = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText("languages/en.json"))!;
        Assert.Equal(5, Harmony.GetAllPatchedMethods().Count());
        Assert.Equal((16, 16), (tool.Sprite.texture.width, tool.Sprite.texture.height));
        Assert.Equal(("Hiveblood", ToolItemType.Blue, false), (tool.Name, tool.Type, tool.Item.IsUnlocked));
        Assert.Equal("Hiveblood", tool.DisplayName.ToString());
        Assert.Equal(text["HivebloodToolDesc"], tool.Description.ToString());
    }
}
