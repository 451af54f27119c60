// The host's part, played as BepInEx and the game would: load the plug-ins, then run the game's load. The log goes to the console.
using BepInEx.Bootstrap;

Chainloader.LoadPlugin(typeof(ItemQualities.ItemQualitiesPlugin));
Chainloader.LoadPlugin(typeof(Sandswept.SandsweptPlugin));
Chainloader.LoadPlugin(typeof(RiskOfOptions.RiskOfOptionsPlugin));
Chainloader.LoadPlugin(typeof(SandsweptQuality.Plugin));
RoR2.RoR2Application.Load();
