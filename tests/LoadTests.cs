/*
 * Checks what loading leaves behind: the registration counts, warnings and errors printed during
 * the shared load, the language text, the options menu and the config file. The config test runs
 * the example program twice in a new temporary folder and edits the generated config between the
 * two runs.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using Xunit;

namespace SandsweptQuality.Tests
{
    public class LoadTests : GameTest
    {
        private readonly GameFixture game;
        /// <summary>
        /// xUnit passes in the shared fixture, whose Log holds the load output.
        /// </summary>
        public LoadTests(GameFixture game) => this.game = game;

        [Fact]
        public void LoadRegistersAllEntriesWithOneExpectedWarning()
        {
            // The phase counts add up to the total: 8, 7 and 5 items make 20, and the two single
            // equipment make 22 entries.
            Assert.Contains("Registered 8 Sandswept items with Quality (phase 1).", game.Log);
            Assert.Contains("Registered 7 Sandswept items and 1 equipment with Quality (phase 2).", game.Log);
            Assert.Contains("Registered 5 Sandswept items and 1 equipment with Quality (phase 3).", game.Log);
            Assert.Contains("Registered 22 Sandswept entries with Quality in total (20 items, 2 equipment).", game.Log);
            Assert.Single(game.Log.Split('\n'), l => l.StartsWith("[Warning"));
            Assert.DoesNotContain("[Error", game.Log);
            Assert.All(Content.All, e => Assert.True(e.Active, e.Name));
        }

        [Fact]
        public void LanguageGivesTheQualityDescriptions()
        {
            string rare = Language.GetString("ITEM_SANDSWEPT_AMBER_KNIFE_RARE_DESC");
            Assert.Contains("45%", rare);
            Assert.Contains("2.5 s", rare);
        }

        [Fact]
        public void MenuGetsDescriptionIconAndOneRestartCheckboxPerEntry()
        {
            var mod = ModSettingsManager.Mods[Plugin.PluginGUID];
            Assert.Contains("Quality tiers for Sandswept items", mod.Description);
            Assert.Equal(256, mod.Icon.texture.width);
            var boxes = mod.Options.Cast<CheckBoxOption>().ToList();
            // The checkboxes follow the order of Content.All and are keyed by each entry's name.
            Assert.Equal(Content.All.Select(e => e.Name), boxes.Select(b => b.Entry.Key));
            Assert.All(boxes, b => Assert.True(b.Config.restartRequired));
        }

        [Fact]
        public void ConfigToggleDisablesAnEntryOnTheNextStart()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string cfg = Path.Combine(dir, "BepInEx", "config", Plugin.PluginGUID + ".cfg");
            Start(dir);
            string text = File.ReadAllText(cfg);
            Assert.Contains("[Items]", text);
            Assert.Contains("[Equipment]", text);
            // The first run writes one " = true" line per entry, so all 22 start enabled.
            Assert.Equal(22, text.Split('\n').Count(l => l.EndsWith(" = true")));
            File.WriteAllText(cfg, text.Replace("Amber Knife = true", "Amber Knife = false"));
            string log = Start(dir);
            Assert.Contains("Amber Knife: disabled in config, no quality group registered.", log);
            // With Amber Knife turned off, the item count drops from 20 to 19 and the equipment
            // count stays the same.
            Assert.Contains("(19 items, 2 equipment)", log);
        }

        // The example, run as a user would, in its own working folder.
        private static string Start(string dir)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "SandsweptQuality.Example.dll"))
            {
                WorkingDirectory = dir, RedirectStandardOutput = true
            };
            using var process = Process.Start(start);
            // Output is read to the end before waiting, so the child process never blocks on a
            // full output pipe.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }
}
