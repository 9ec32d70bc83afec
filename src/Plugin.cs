/*
 * Lets the EpicLoot enchanting table count and use materials held in RunicCrafting and
 * RunicStorage containers, an equipped backpack and ExtraSlots. Awake checks the SHA-256 of the
 * three required assemblies and then calls Activate, which builds a RunicBridge, registers an
 * EpicLoot inventory provider and installs Harmony patches on the upgrade table and on each
 * panel's main action. Preview counts come from a per-Refresh dictionary or from a one-second
 * snapshot of bridge items for one player and table. The action patches pull what is needed
 * through the bridge before the original runs, and errors in the patches go to Fail, which
 * disables the feature for the session.
 */
using BepInEx; using BepInEx.Bootstrap; using EpicLoot; using EpicLoot_UnityLib; using HarmonyLib; using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using System.Security.Cryptography; using System.Text; using UnityEngine;
namespace Solrerix.RunicEnchantingCompatibility {
 [BepInPlugin(Id,"Runic Enchanting Compatibility","0.1.12")] [BepInProcess("valheim.exe")] [BepInDependency("vapok.mods.adventurebackpacks",BepInDependency.DependencyFlags.SoftDependency)] [BepInDependency("shudnal.ExtraSlots",BepInDependency.DependencyFlags.SoftDependency)] [BepInDependency("randyknapp.mods.epicloot","0.14.13")] [BepInDependency("chazman.RunicCrafting","2.3.0")] [BepInDependency("chazman.RunicStorage","2.3.0")]
 public sealed class Plugin:BaseUnityPlugin {
  /// <summary>
  /// The hash constants are uppercase hex SHA-256 digests of the dependency assembly files. The
  /// static instance lets the static Harmony callbacks reach plugin state. The provider flag
  /// records a successful registration so that cleanup unregisters only what was registered.
  /// </summary>
  public const string Id="solrerix.RunicEnchantingCompatibility"; internal const string EpicHash="802790E0CBD8A6F951627619A488B84E6A406E8770E2687B2FFF8B63D2ADF9EA"; internal const string CraftingHash="AC9F182BFE30212E21E168CC9BF0AE5D11771BFDBAD8F3FBC9135A45D50E49D2"; internal const string StorageHash="8B0A90D19BE92A56AC515A658333213FEB680700E7521B6A799C5D33DFF335D5"; static Plugin instance; RunicBridge bridge; Harmony harmony; bool ready,faulted,provider; FieldInfo selected; MethodInfo inUseDistance;
  /// <summary>
  /// Require throws if the plugin id is absent from PluginInfos. BitConverter gives "AB-CD-…" hex,
  /// so the dashes are removed before comparing with the constants. A mismatch throws into the
  /// catch below, so nothing is registered or patched.
  /// </summary>
  void Awake(){instance=this; try{Assembly Require(string id,string hash){var asm=Chainloader.PluginInfos[id].Instance.GetType().Assembly; using(var f=File.OpenRead(asm.Location))using(var h=SHA256.Create())if(BitConverter.ToString(h.ComputeHash(f)).Replace("-","")!=hash)throw new NotSupportedException("Unreviewed dependency: "+id); return asm;}
   // EpicLoot is only checked, not passed on. Both Runic hashes are checked before Activate runs.
   Require("randyknapp.mods.epicloot",EpicHash); Activate(Require("chazman.RunicCrafting",CraftingHash),Require("chazman.RunicStorage",StorageHash));
  }catch(Exception ex){ harmony?.UnpatchSelf(); if(provider)API.UnregisterInventoryProvider(Id); provider=false; Logger.LogError("INACTIVE: original enchanting behavior retained. "+ex); }
 }
 /// <summary>
 /// Everything behind the pins. Awake calls it with the reviewed Runic assemblies; tests call it with
 /// the stand-ins. A throw here reaches Awake's catch, which undoes what was registered.
 /// </summary>
 internal void Activate(Assembly crafting,Assembly storage){ bridge=new RunicBridge(crafting,storage);
   // When ExtraSlots is loaded, a PlayerSlotPolicy built from its assembly supplies the Ordinary
   // member as the bridge's slot policy.
   PluginInfo extra; if(Chainloader.PluginInfos.TryGetValue("shudnal.ExtraSlots",out extra)) bridge.SetSlotPolicy(new PlayerSlotPolicy(extra.Instance.GetType().Assembly).Ordinary);
   // Bind runs first, so the setting exists even without the backpack mod. If BackpackAccess
   // fails, only a warning is logged and activation continues.
   PluginInfo abp; if(Config.Bind("General","Use equipped backpack",true,"Use items and materials from the equipped closed AdventureBackpack at the enchanting table. Requires its server crafting setting.").Value && Chainloader.PluginInfos.TryGetValue("vapok.mods.adventurebackpacks",out abp))
    try{ bridge.SetBackpack(new BackpackAccess(abp.Instance.GetType().Assembly)); }catch(Exception b){ Logger.LogWarning("Backpack materials unavailable; chest integration remains enabled. "+b.Message); }
   // These reflection lookups run before provider registration and patching, so a missing member
   // throws while nothing needs undoing.
   selected=AccessTools.Field(typeof(UpgradeTableUI),"_selectedFeature") ?? throw new MissingFieldException("Selected feature unavailable.");
   inUseDistance=AccessTools.Method(typeof(EnchantingTable),"InUseDistance",new[]{typeof(Humanoid)}) ?? throw new MissingMethodException("Table use-distance contract changed.");
   // The provider flag is set before the refusal check, so a refused registration throws with
   // provider false and the catch skips unregistering.
   actions=new TableActions(); provider=API.RegisterInventoryProvider(Id,ListPreview,CountPreview,null,null); if(!provider)throw new InvalidOperationException("Epic Loot inventory provider registration refused.");
   harmony=new Harmony(Id);
   // EndPreview is a finalizer, so it restores the outer preview even when Refresh throws.
   harmony.Patch(AccessTools.DeclaredMethod(typeof(UpgradeTableUI),"Refresh"),new HarmonyMethod(typeof(Plugin),"BeginPreview"),null,null,new HarmonyMethod(typeof(Plugin),"EndPreview"));
   // Priority.Last places this prefix after other prefixes on DoMainAction.
   harmony.Patch(AccessTools.DeclaredMethod(typeof(UpgradeTableUI),"DoMainAction"),new HarmonyMethod(typeof(Plugin),"BeforeUpgrade"){priority=Priority.Last},null,null,null);
   // AfterAction is a finalizer paired with BeforeAction's __state, so actionDepth is decremented
   // even when the action throws.
   foreach(var panelType in TableActions.Panels)harmony.Patch(AccessTools.DeclaredMethod(panelType,"DoMainAction"),new HarmonyMethod(typeof(Plugin),"BeforeAction"){priority=Priority.Last},null,null,new HarmonyMethod(typeof(Plugin),"AfterAction"));
   // ready is set only after every step succeeds, so a throw earlier leaves all callbacks inert.
   ready=true; Logger.LogInfo("ACTIVE: reviewed EpicLoot 0.14.13 table items and materials with RunicCrafting 2.3.0 and RunicStorage 2.3.0. Identify, sacrifice, enchant, augment, disenchant, convert, runes and upgrades; equipped backpack and nearby chests; client-only. ");
 }
 /// <summary>
 /// Adds to TableContext a check that the upgrade UI object exists and is active.
 /// </summary>
 bool Context(UpgradeTableUI ui,out Player player,out EnchantingTable table){ return TableContext(out player,out table) && ui && ui.gameObject.activeInHierarchy; }
 bool TableContext(out Player player,out EnchantingTable table){ player=Player.m_localPlayer; table=EnchantingTableUI.instance?EnchantingTableUI.instance.SourceTable:null;
  // InUseDistance is private, so it is invoked through reflection and its boxed result is unboxed
  // to bool.
  return ready && !faulted && bridge.Enabled && player && player.IsOwner() && !player.IsDead() && !player.IsTeleporting() && table && EnchantingTableUI.IsVisible() && (bool)inUseDistance.Invoke(table,new object[]{player}) && bridge.AllowsTable(table.transform.position); }
 /// <summary>
 /// The selected feature is read as an int from the private field. An undefined enum value, an
 /// unavailable feature or a maxed feature gives null, meaning nothing to pull.
 /// </summary>
 List<Cost> Costs(UpgradeTableUI ui,EnchantingTable table){ int value=(int)selected.GetValue(ui); if(!Enum.IsDefined(typeof(EnchantingFeature),value))return null; var feature=(EnchantingFeature)value; if(!table.IsFeatureAvailable(feature)||table.IsFeatureMaxLevel(feature))return null;
  // Locked features use the unlock cost, others the upgrade cost. A row with no item gives a null
  // name, which makes Normalize throw.
  return Rules.Normalize((table.IsFeatureLocked(feature)?table.GetFeatureUnlockCost(feature):table.GetFeatureUpgradeCost(feature)).Select(row=>{var item=row.GetItem();return new Cost(item?.m_shared?.m_name,bridge.Resource(item),item?.m_stack??0);})); }
 static List<ItemDrop.ItemData> ListPreview(){ var plugin=instance; if(!plugin)return new List<ItemDrop.ItemData>(); try{ Player player;EnchantingTable table; if(!plugin.TableContext(out player,out table))return new List<ItemDrop.ItemData>();
  // The snapshot is rebuilt when it is empty, when the player or table changed, or after one
  // second of unscaled time. Stack sums use long and are clamped, so stacks of 2,000,000,000 and
  // 500,000,000 report 2,147,483,647.
  if(plugin.storedPreview==null||plugin.previewPlayer!=player||plugin.previewTable!=table||Time.unscaledTime>=plugin.previewUntil){ plugin.storedPreview=plugin.bridge.ReadItems(player); plugin.storedCounts=plugin.storedPreview.GroupBy(i=>i.m_shared.m_name).ToDictionary(g=>g.Key,g=>(int)Math.Min(int.MaxValue,g.Sum(i=>(long)i.m_stack)),StringComparer.Ordinal); plugin.previewPlayer=player; plugin.previewTable=table; plugin.previewUntil=Time.unscaledTime+1f; }
  return plugin.storedPreview;}catch(Exception ex){plugin.Fail(ex);return new List<ItemDrop.ItemData>();} }
 /// <summary>
 /// While a panel action runs (actionDepth above zero), external amounts report 0.
 /// </summary>
 static int CountPreview(string name){var plugin=instance; if(string.IsNullOrEmpty(name)||!plugin||!plugin.ready||plugin.faulted||plugin.actionDepth>0)return 0;
  // Inside a Refresh, the BeginPreview dictionary wins; a name it lacks counts 0 even if the
  // snapshot has it.
  if(preview!=null)return preview.TryGetValue(name,out int refreshAmount)?refreshAmount:0;
  // ListPreview refreshes the snapshot as a side effect. The context is checked again because
  // ListPreview returns early without touching a stale snapshot.
  ListPreview(); Player player; EnchantingTable table; return plugin.TableContext(out player,out table)&&plugin.storedCounts!=null&&plugin.storedCounts.TryGetValue(name,out int amount)?amount:0; }
 /// <summary>
 /// __state stays false until actionDepth is incremented, so AfterAction decrements only what was
 /// added. When not ready, the original runs unchanged.
 /// </summary>
 static bool BeforeAction(EnchantingTableUIPanelBase __instance,out bool __state){__state=false;var plugin=instance;if(!plugin||!plugin.ready)return true;try{ Player player;EnchantingTable table;
  if(!plugin.TableContext(out player,out table)||!__instance||!__instance.gameObject.activeInHierarchy){__instance?.Cancel();return false;}
  // The depth is raised before planning, so provider counts read during Create and Pull report 0.
  __state=true;plugin.actionDepth++; var plan=plugin.actions.Create(__instance,table,plugin.bridge); if(plan==null){__instance.Cancel();return false;}
  string error; Dictionary<ItemDrop.ItemData,ItemDrop.ItemData> materialMap;
  if(!plugin.bridge.Pull(player,plan.Costs,plan.Selections,out materialMap,out error)){__instance.Cancel();player.Message(MessageHud.MessageType.Center,error);return false;}
  // Remap points the panel's selections at the pulled items through materialMap. Clearing the
  // snapshot forces the next read to rebuild it.
  plugin.actions.Remap(__instance,plan,materialMap); plugin.storedPreview=null; return true;
 }catch(Exception ex){plugin.Fail(ex);__instance.Cancel();if(Player.m_localPlayer)Player.m_localPlayer.Message(MessageHud.MessageType.Center,"Enchanting transfer stopped. Check the log before retrying.");return false;} }
 /// <summary>
 /// The cost refresh is deferred to LateUpdate rather than done inside the patch.
 /// </summary>
 static void AfterAction(EnchantingTableUIPanelBase __instance,bool __state,Exception __exception){var plugin=instance;if(!plugin)return;if(__state)plugin.actionDepth--;plugin.storedPreview=null;plugin.pendingRefresh=__instance;if(__exception!=null)plugin.Fail(__exception);}
 /// <summary>
 /// pendingRefresh is cleared before RefreshCosts, so a throwing refresh is not retried every
 /// frame.
 /// </summary>
 void LateUpdate(){ if(pendingRefresh){ var pending=pendingRefresh; pendingRefresh=null; try{ if(!faulted&&ready)actions.RefreshCosts(pending);}catch(Exception ex){Fail(ex);} }
  if(!EnchantingTableUI.IsVisible()){storedPreview=null;previewPlayer=null;previewTable=null;} }
 /// <summary>
 /// preview is thread-static and non-null only between BeginPreview and EndPreview of a Refresh.
 /// </summary>
 [ThreadStatic] static Dictionary<string,int> preview; Player previewPlayer; EnchantingTable previewTable; List<ItemDrop.ItemData> storedPreview; Dictionary<string,int> storedCounts;
 TableActions actions; int actionDepth; float previewUntil; EnchantingTableUIPanelBase pendingRefresh;
 /// <summary>
 /// The outer value is saved in __state and preview is cleared first, so a failed computation
 /// leaves null rather than stale counts.
 /// </summary>
 static void BeginPreview(UpgradeTableUI __instance,out Dictionary<string,int> __state){__state=preview;preview=null;var plugin=instance;if(!plugin)return;
  try{Player player;EnchantingTable table;if(plugin.Context(__instance,out player,out table)){var costs=plugin.Costs(__instance,table);if(costs!=null)preview=plugin.bridge.Preview(player,costs);} }catch(Exception ex){plugin.Fail(ex);} }
 static void EndPreview(Dictionary<string,int> __state)=>preview=__state;
 /// <summary>
 /// Returning true lets the original run, as it does for the no-cost cheat, a null or empty cost
 /// list, or a successful pull.
 /// </summary>
 static bool BeforeUpgrade(UpgradeTableUI __instance){var plugin=instance;if(!plugin)return true;try{
   Player player;EnchantingTable table;if(!plugin.Context(__instance,out player,out table)||player.NoCostCheat())return true;var costs=plugin.Costs(__instance,table);if(costs==null||costs.Count==0)return true;string error;if(plugin.bridge.Pull(player,costs,out error)){plugin.storedPreview=null;return true;}
   // On a failed pull the table is refreshed so it shows the unchanged amounts.
   __instance.Cancel();player.Message(MessageHud.MessageType.Center,error);__instance.Refresh();return false;
  }catch(Exception ex){plugin.Fail(ex);__instance.Cancel();if(Player.m_localPlayer)Player.m_localPlayer.Message(MessageHud.MessageType.Center,"Enchanting material pull stopped. Check the log before retrying.");return false;} }
 /// <summary>
 /// Only the first error is handled. Later calls return at once, and faulted blocks TableContext
 /// for the rest of the session.
 /// </summary>
 void Fail(Exception ex){ if(faulted)return; faulted=true;storedPreview=null;Logger.LogError("External enchanting items disabled for this session after an error; no automatic retry. Restart the client before using the table again. "+ex);
  // The file name joins a UTC timestamp with a GUID in "N" format, 32 hex digits without dashes,
  // so two failures in one second do not collide. The text is written as UTF-8 without a
  // byte-order mark.
  try{ var evidence=bridge?.RecoveryRecord(); if(evidence!=null){ var directory=Path.Combine(Paths.ConfigPath,"RunicEnchantingCompatibility-recovery"); Directory.CreateDirectory(directory); var file=Path.Combine(directory,DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".txt"); File.WriteAllText(file,"Recovery evidence only. Do not import automatically.\n"+evidence,new UTF8Encoding(false)); Logger.LogError("Preserved endpoint and staging contents for investigation: "+file);}}
  catch(Exception x){Logger.LogError("Could not write recovery evidence: "+x);} }
 /// <summary>
 /// ready is cleared first so callbacks stop. The statics are reset only when this object is the
 /// live instance, and the thread-static preview only on the calling thread.
 /// </summary>
 void OnDestroy(){ready=false; if(provider)API.UnregisterInventoryProvider(Id);harmony?.UnpatchSelf(); if(instance==this){instance=null;preview=null;} }
}
 internal sealed class Cost{internal readonly string Name,Resource;internal readonly int Amount;internal Cost(string name,string resource,int amount){Name=name;Resource=resource;Amount=amount;}}
 internal static class Rules{
  /// <summary>
  /// Merges cost rows by name and sorts them ordinally. For example, Iron 5 and Iron 3 with the
  /// same resource become Iron 8.
  /// </summary>
  internal static List<Cost> Normalize(IEnumerable<Cost> rows){
   var merged=new Dictionary<string,Cost>(StringComparer.Ordinal);int count=0,total=0;
   // count is incremented before any other check, so a 33rd row throws even if it is null. The
   // running total is added only after the per-row checks pass, and every row must be 1–100,000
   // with the sum at most 100,000. The same name with a different resource throws.
   foreach(var row in rows){ if(++count>32||row==null||string.IsNullOrEmpty(row.Name)||string.IsNullOrEmpty(row.Resource)||row.Amount<=0||row.Amount>100000||(total+=row.Amount)>100000)throw new NotSupportedException("Unsupported or excessive table upgrade cost."); Cost old; if(merged.TryGetValue(row.Name,out old)){ if(old.Resource!=row.Resource)throw new NotSupportedException("Ambiguous material name in upgrade cost.");merged[row.Name]=new Cost(row.Name,row.Resource,old.Amount+row.Amount);} else merged.Add(row.Name,row);}
   return merged.Values.OrderBy(c=>c.Name,StringComparer.Ordinal).ToList(); }
  /// <summary>
  /// Negative carried amounts count as 0. With 10 needed, 4 carried leaves 6; 12 carried leaves 0,
  /// and that row is dropped.
  /// </summary>
  internal static List<Cost> Missing(IEnumerable<Cost> costs,Func<string,int> carried)=>costs.Select(c=>new Cost(c.Name,c.Resource,Math.Max(0,c.Amount-Math.Max(0,carried(c.Name))))).Where(c=>c.Amount>0).ToList();
 }
}
