// Stand-in for Risk of Options: records each mod's description, icon and options, where the host or a test reads them; no menu is drawn.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using UnityEngine;

namespace RiskOfOptions
{
    /// <summary>
    /// Unlike the real Risk of Options plug-in, which sets up its settings menu when it loads, this
    /// stub's plug-in class has an empty body.
    /// </summary>
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "2.8.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin
    {
    }

    public static class ModSettingsManager
    {
        public class ModEntry
        {
            public string Name, Description;
            public Sprite Icon;
            public readonly List<BaseOption> Options = new List<BaseOption>();
        }

        public static readonly Dictionary<string, ModEntry> Mods = new Dictionary<string, ModEntry>();

        private static ModEntry Get(string guid, string name)
        {
            if (!Mods.TryGetValue(guid, out var mod)) Mods[guid] = mod = new ModEntry { Name = name };
            return mod;
        }

        public static void SetModDescription(string description, string modGuid, string modName) => Get(modGuid, modName).Description = description;
        public static void SetModIcon(Sprite icon, string modGuid, string modName) => Get(modGuid, modName).Icon = icon;
        public static void AddOption(BaseOption option, string modGuid, string modName) => Get(modGuid, modName).Options.Add(option);
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
    }

    public class CheckBoxOption : BaseOption
    {
        public readonly ConfigEntry<bool> Entry;
        public readonly CheckBoxConfig Config;

        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config)
        {
            Entry = configEntry;
            Config = config;
        }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class CheckBoxConfig
    {
        public bool restartRequired;
    }
}
