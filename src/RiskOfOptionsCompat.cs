/*
 * Adds this mod to the Risk of Options menu with a description, an optional icon and one checkbox
 * per Entry. Each checkbox is bound to the same ConfigEntry that BindConfig created, so Init needs
 * BindConfig to have run first. Checkboxes are marked restart-required because quality groups are
 * only built at content load.
 */
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace SandsweptQuality
{
    // Kept in its own class so the mod still loads when Risk of Options is absent.
    internal static class RiskOfOptionsCompat
    {
        internal const string GUID = "com.rune580.riskofoptions";

        /// <summary>
        /// NoInlining keeps this body from being inlined into Awake, so Risk of Options types are
        /// only resolved when Init is actually called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        internal static void Init(string pluginLocation)
        {
            ModSettingsManager.SetModDescription(
                "Quality tiers for Sandswept items, each with one extra mechanic. Toggles apply on the next game start.",
                Plugin.PluginGUID, Plugin.PluginName);

            var icon = LoadIcon(pluginLocation);
            if (icon) ModSettingsManager.SetModIcon(icon, Plugin.PluginGUID, Plugin.PluginName);

            foreach (var entry in Content.All)
            {
                ModSettingsManager.AddOption(
                    new CheckBoxOption(entry.Enabled, new CheckBoxConfig { restartRequired = true }),
                    Plugin.PluginGUID, Plugin.PluginName);
            }
        }

        /// <summary>
        /// Looks for icon.png beside the plugin assembly, then one folder up. It returns null when
        /// no file exists, the image fails to decode or anything throws, and the mod then gets no
        /// icon.
        /// </summary>
        private static Sprite LoadIcon(string pluginLocation)
        {
            try
            {
                string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(pluginLocation), "icon.png");
                if (!System.IO.File.Exists(path))
                    path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(pluginLocation)), "icon.png");
                if (!System.IO.File.Exists(path)) return null;

                // The 2×2 size is a placeholder; LoadImage resizes the texture to the image's own
                // size.
                var tex = new Texture2D(2, 2);
                if (!ImageConversion.LoadImage(tex, System.IO.File.ReadAllBytes(path))) return null;
                return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            }
            catch
            {
                return null;
            }
        }
    }
}
