/*
 * Binds a backpack mod's internals by reflection after pinning its binary hash. Current returns an
 * Endpoint only when several independent views of the local player's equipped backpack agree on
 * the same item, component and inventory. Endpoint calls Current again before writing, so it fails
 * if the backpack changed in between. CheckedTransfer runs planned steps and checks the inventory
 * snapshot at every boundary, rolling back or quarantining on failure. ChestPreview loads a
 * container's stored item bytes into a detached Inventory and keeps it only when the round trip
 * and the stored bytes both hold.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using BepInEx.Bootstrap;

namespace Solrerix.RunicEnchantingCompatibility;

internal sealed class BackpackAccess
{
    internal const string Id="vapok.mods.adventurebackpacks",Hash="DA744EE6988C89B87B9D30382FDFB83A9B236E8E4FBAAE43205C73B752BE82CA";const BindingFlags All=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
    readonly MethodInfo canCraft,equipped,publicInventory,craftEnabled,isEquipped,getInventory,save,itemData,getComponent;
    readonly FieldInfo open,loading,emptying,publicParent;
    readonly PropertyInfo alive,item,key,value;
    /// <summary>
    /// Field, Method and Property return null instead of throwing, and the constructor checks all
    /// results together.
    /// </summary>
    static MethodInfo Method(Type t,string n,Type[] args){return t.GetMethod(n,All,null,args,null);}
    static FieldInfo Field(Type t,string n){return t.GetField(n,All);}
    /// <summary>
    /// Searches each level with DeclaredOnly, starting from the most derived type, so the first
    /// declaration found wins and a redeclared property does not make the lookup ambiguous.
    /// </summary>
    static PropertyInfo Property(Type t,string n){for(;t!=null;t=t.BaseType){PropertyInfo p=t.GetProperty(n,All|BindingFlags.DeclaredOnly);if(p!=null)return p;}return null;}
    internal BackpackAccess(Assembly assembly)
    {
        using(FileStream s=File.OpenRead(assembly.Location))using(SHA256 h=SHA256.Create())if(BitConverter.ToString(h.ComputeHash(s)).Replace("-","")!=Hash)throw new NotSupportedException("Unreviewed AdventureBackpacks binary.");
        Type craft=assembly.GetType("AdventureBackpacks.Features.CraftFromBackpack",true),api=assembly.GetType("AdventureBackpacks.API.ABAPI",true),contract=assembly.GetType("AdventureBackpacks.Components.BackpackComponent",true);
        itemData=Method(assembly.GetType("Vapok.Common.Managers.ItemExtensions",true),"Data",new[]{typeof(ItemDrop.ItemData)});
        // Single throws unless exactly one generic Get(string) exists. The match is then closed
        // over the component type, so Invoke returns that component or null.
        getComponent=assembly.GetType("Vapok.Common.Managers.ItemInfo",true).GetMethods(All).Single(m=>m.Name=="Get"&&m.IsGenericMethodDefinition&&m.GetGenericArguments().Length==1&&m.GetParameters().Length==1&&m.GetParameters()[0].ParameterType==typeof(string)).MakeGenericMethod(contract);
        canCraft=Method(craft,"CanCraftFromBackpack",new[]{typeof(Player),typeof(Inventory).MakeByRefType()});
        equipped=Method(api,"GetEquippedBackpack",new[]{typeof(Player)});publicInventory=Method(api,"TryGetEquippedBackpackInventory",new[]{typeof(Player),typeof(Inventory).MakeByRefType()});
        craftEnabled=Method(api,"IsCraftFromBackpackEnabled",Type.EmptyTypes);isEquipped=Method(api,"IsThisBackpackEquipped",new[]{typeof(Player),typeof(ItemDrop.ItemData)});
        // Reads the ItemData field from the struct type wrapped by GetEquippedBackpack's nullable
        // return type.
        publicParent=Field(Nullable.GetUnderlyingType(equipped.ReturnType),"ItemData");
        getInventory=Method(contract,"GetInventory",Type.EmptyTypes);save=Method(contract,"Save",new[]{typeof(Inventory)});
        open=Field(assembly.GetType("AdventureBackpacks.Patches.InventoryGuiPatches",true),"BackpackIsOpen");alive=Property(contract,"IsAlive");loading=Field(contract,"IsLoadingInventory");emptying=Field(contract,"IsEmptyingBackpack");
        item=Property(contract,"Item");key=Property(contract,"CustomDataKey");value=Property(contract,"Value");
        // Any missing member aborts construction, so every member of a constructed instance is
        // bound.
        if(canCraft==null||equipped==null||publicInventory==null||craftEnabled==null||isEquipped==null||publicParent==null||getInventory==null||save==null||open==null||alive==null||loading==null||emptying==null||item==null||key==null||value==null||itemData==null||getComponent==null)throw new MissingMemberException("Backpack material endpoint contract changed.");
    }
    internal Endpoint Current(Player player)
    {
        // Only the local, owning, living, non-teleporting player qualifies, and only while the
        // backpack UI is closed.
        if(!player||player!=Player.m_localPlayer||!player.IsOwner()||player.IsDead()||player.IsTeleporting()||(bool)open.GetValue(null))return null;
        // eligible[1] receives the by-ref Inventory written by CanCraftFromBackpack.
        object[] eligible={player,null};if(!(bool)canCraft.Invoke(null,eligible))return null;
        if(!(bool)craftEnabled.Invoke(null,null))return null;
        object[] remote={player,null};
        // Both API paths must hand back the very same Inventory object.
        if(!(bool)publicInventory.Invoke(null,remote)||!object.ReferenceEquals(remote[1],eligible[1]))return null;
        object active=equipped.Invoke(null,new object[]{player});
        ItemDrop.ItemData parent=active==null?null:publicParent.GetValue(active) as ItemDrop.ItemData;
        // The parent item must be reported as equipped and must also sit in the player's own
        // inventory.
        if(parent==null||!(bool)isEquipped.Invoke(null,new object[]{player,parent})||!player.GetInventory().GetAllItems().Contains(parent))return null;
        object data=itemData.Invoke(null,new object[]{parent});
        object bag=getComponent.Invoke(data,new object[]{""});
        Inventory inventory=remote[1] as Inventory;
        // Rejects the player's main inventory, more than 1024 items, and a component that is not
        // alive, is loading or emptying, or owns a different inventory.
        if(bag==null||inventory==null||inventory==player.GetInventory()||inventory.GetAllItems().Count>1024||!(bool)alive.GetValue(bag)||(bool)loading.GetValue(bag)||(bool)emptying.GetValue(bag)||getInventory.Invoke(bag,null)!=inventory)return null;
        if(item.GetValue(bag)!=parent)return null;
        // Key is captured here so Valid and Persist can compare later results against it.
        return new Endpoint(this,player,bag,inventory,parent,(string)key.GetValue(bag));
    }
    internal sealed class Endpoint
    {
        readonly BackpackAccess access;readonly Player player;readonly object bag;
        internal readonly Inventory Inventory;internal readonly ItemDrop.ItemData Parent;internal readonly string Key;
        internal Endpoint(BackpackAccess access,Player player,object bag,Inventory inventory,ItemDrop.ItemData parent,string key){this.access=access;this.player=player;this.bag=bag;Inventory=inventory;Parent=parent;Key=key;}
        /// <summary>
        /// Re-resolves from scratch and compares bag by reference, so any re-equip or reload
        /// between calls makes this false.
        /// </summary>
        internal bool Valid()
        {
            var current=access.Current(player);
            if(current==null)return false;
            return object.ReferenceEquals(current.bag,bag)&&current.Inventory==Inventory&&current.Parent==Parent&&current.Key==Key;
        }
        internal void Persist(string expected)
        {
            if(!Valid())throw new InvalidOperationException("Equipped backpack changed during transfer.");
            access.save.Invoke(bag,new object[]{Inventory});string stored;
            // Saving must leave the identical string both in the component's Value and in the
            // parent's custom data under Key.
            if((string)access.value.GetValue(bag)!=expected||!Parent.m_customData.TryGetValue(Key,out stored)||stored!=expected)throw new InvalidOperationException("Backpack material changes did not persist exactly.");
        }
        /// <summary>
        /// shadow is a staged copy of the player inventory, and contents is the planned backpack
        /// contents. The copy at the parent's grid position must be a different object with the
        /// same prefab and quality.
        /// </summary>
        internal void UpdateShadowParent(Inventory shadow,Inventory contents,string expected)
        {
            ItemDrop.ItemData copy=shadow.GetItemAt(Parent.m_gridPos.x,Parent.m_gridPos.y);
            if(shadow==player.GetInventory()||contents==Inventory||copy==null||copy==Parent||copy.m_dropPrefab!=Parent.m_dropPrefab||copy.m_quality!=Parent.m_quality)throw new InvalidOperationException("Backpack parent moved in the staged inventory.");
            object data=access.itemData.Invoke(null,new object[]{copy});
            object shadowBag=access.getComponent.Invoke(data,new object[]{""});
            // The shadow component must be distinct from the live one, wrap the copy, and not
            // point at the live backpack inventory, so saving it cannot touch live state.
            if(shadowBag==null||object.ReferenceEquals(shadowBag,bag)||access.item.GetValue(shadowBag)!=copy||(string)access.key.GetValue(shadowBag)!=Key||access.getInventory.Invoke(shadowBag,null)==Inventory)throw new InvalidOperationException("Backpack shadow component is not isolated from the live item.");
            access.save.Invoke(shadowBag,new object[]{contents});string stored;
            // After saving, the shadow must own contents and store exactly expected in both
            // places.
            if(access.getInventory.Invoke(shadowBag,null)!=contents||(string)access.value.GetValue(shadowBag)!=expected||!copy.m_customData.TryGetValue(Key,out stored)||stored!=expected)throw new InvalidOperationException("Backpack shadow component did not retain the projected contents.");
        }
    }
}

internal static class CheckedTransfer
{
    internal static void Match(string[]actual,string[]expected){if(!actual.SequenceEqual(expected,StringComparer.Ordinal))throw new InvalidOperationException("Inventory changed outside the planned enchanting transfer.");}
    /// <summary>
    /// checkpoints[i] is the expected read() before step i and checkpoints[i+1] after it, so 2
    /// steps need 3 checkpoints.
    /// </summary>
    internal static void Run(IReadOnlyList<Action>steps,IReadOnlyList<string[]>checkpoints,Func<string[]>read,Action verify,Action<string[]>recover,Action quarantine)
    {
        if(checkpoints.Count!=steps.Count+1)throw new ArgumentException("Incomplete transfer plan.");
        Match(read(),checkpoints[0]);int done=0;
        try
        {
            // done is raised before the step runs. If step 1 throws, done is 2, and recovery
            // accepts checkpoints 0, 1 or 2, which covers a step that finished its mutation before
            // failing.
            for(int i=0;i<steps.Count;++i){Match(read(),checkpoints[i]);done=i+1;steps[i]();Match(read(),checkpoints[i+1]);}
            verify();Match(read(),checkpoints[checkpoints.Count-1]);
        }
        catch(Exception cause)
        {
            var failures=new List<Exception>{cause};
            try
            {
                var current=read();
                // If the live state matches no reachable checkpoint, the unknown change is left
                // untouched rather than overwritten.
                if(!checkpoints.Take(done+1).Any(c=>current.SequenceEqual(c,StringComparer.Ordinal)))
                    throw new InvalidOperationException("Recovery would overwrite an unrecognized inventory change; nothing restored.");
                // recover runs only when the state is not already the original, and the following
                // Match confirms the result.
                if(!current.SequenceEqual(checkpoints[0],StringComparer.Ordinal))recover(current);
                Match(read(),checkpoints[0]);
            }
            catch(Exception recovery)
            {
                failures.Add(recovery);
                // quarantine runs only after recovery fails, and its own failure is collected too.
                try{quarantine();}catch(Exception report){failures.Add(report);}
            }
            // A single collected exception means recovery verified the original inventories.
            throw new AggregateException(failures.Count==1?"Enchanting transfer stopped; original inventories verified. No automatic retry.":"Enchanting transfer stopped; recovery required. Unknown contents preserved. No automatic retry.",failures);
        }
    }
}

internal static class ChestPreview
{
    const BindingFlags All=BindingFlags.Instance|BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic;
    /// <summary>
    /// Resolved in the static initializer, so a missing plugin or type fails on first use of
    /// ChestPreview.
    /// </summary>
    static readonly Type Reflection=Chainloader.PluginInfos["chazman.RunicCrafting"].Instance.GetType().Assembly.GetType("RunicCrafting.Integration.ValheimReflection",true);
    static readonly MethodInfo View=Reflection.GetMethod("GetView",All,null,new[]{typeof(Container)},null);
    static readonly Assembly Crafting=Reflection.Assembly;
    static readonly FieldInfo Loading=Crafting.GetType("RunicCrafting.Integration.PreviewRefreshRuntime",true).GetField("LoadingPreview",All);
    static readonly MethodInfo Matches=Crafting.GetType("RunicCrafting.Integration.CraftingInventoryPayloadComparison",true).GetMethod("MatchesLoaded",All);
    internal static Inventory Read(Container chest)
    {
        ZNetView view=(ZNetView)View.Invoke(null,new object[]{chest});var zdo=view&&view.IsValid()?view.GetZDO():null;Inventory source=chest.GetInventory();
        if(zdo==null||!zdo.IsValid()||source==null)return null;
        // A missing or empty payload, or one over 262144 bytes, is rejected before parsing.
        byte[] raw=zdo.GetByteArray(ZDOVars.s_items,null);if(raw==null||raw.Length==0||raw.Length>262144)return null;
        // Cloning fixes the bytes that are parsed and later compared, whatever happens to the
        // stored array.
        byte[] snapshot=(byte[])raw.Clone();var preview=new Inventory(source.GetName(),null,source.GetWidth(),source.GetHeight());
        object old=Loading.GetValue(null);
        // LoadingPreview points at preview only during Load. The finally block restores the
        // previous value even if Load throws.
        try{Loading.SetValue(null,preview);preview.Load(new ZPackage(snapshot));}finally{Loading.SetValue(null,old);}
        var save=new ZPackage();preview.Save(save);
        // The reloaded inventory must serialize back to a payload that MatchesLoaded accepts
        // against the snapshot.
        if(!(bool)Matches.Invoke(null,new object[]{snapshot,save.GetArray()}))return null;
        byte[] after=zdo.GetByteArray(ZDOVars.s_items,null);
        // Re-reads the stored bytes and requires the same valid view and ZDO and an identical
        // length, then compares byte by byte, so a change made during loading discards the
        // preview.
        if(!view||!view.IsValid()||view.GetZDO()!=zdo||!zdo.IsValid()||after==null||after.Length!=snapshot.Length)return null;
        for(int i=0;i<snapshot.Length;++i)if(snapshot[i]!=after[i])return null;
        return preview;
    }
}
