// The host's part and no more: the loader creates the three dependency stand-ins and then the
// plug-in, in dependency order, as BepInEx does in the game. What they log is printed. With the
// stand-ins the pins refuse, so the plug-in reports INACTIVE and the table keeps its own behaviour.
using BepInEx.Bootstrap;

Chainloader.Load(typeof(EpicLoot.EpicLootPlugin), typeof(RunicCrafting.RunicCraftingPlugin), typeof(RunicStorage.RunicStoragePlugin), typeof(Solrerix.RunicEnchantingCompatibility.Plugin));
