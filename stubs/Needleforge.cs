// Stand-in for the Needleforge plug-in, which adds custom tools to the host game.
using System.Collections.Generic;
using Needleforge.Data;
using TeamCherry.Localization;
using UnityEngine;

namespace Needleforge
{
    public static class NeedleforgePlugin
    {
        public static readonly List<ToolData> Tools = [];

        public static ToolData AddTool(string name, ToolItemType type, LocalisedString displayName, LocalisedString description, Sprite sprite)
        {
            var tool = new ToolData { Name = name, Type = type, DisplayName = displayName, Description = description, Sprite = sprite };
            Tools.Add(tool);
            return tool;
        }
    }
}

namespace Needleforge.Data
{
    public class ToolData
    {
        ToolItem item;
        public string Name;
        public ToolItemType Type;
        public LocalisedString DisplayName, Description;
        public Sprite Sprite;
        public bool UnlockedAtStart = true;
        public bool IsEquipped => Item?.IsEquipped ?? false;

        // The tool's item is made once the hero exists, locked unless UnlockedAtStart.
        public ToolItem Item => HeroController.instance == null ? null : item ??= Make();

        ToolItem Make()
        {
            var made = ScriptableObject.CreateInstance<ToolItem>();
            made.name = Name;
            made.IsUnlocked = UnlockedAtStart;
            return made;
        }
    }
}
