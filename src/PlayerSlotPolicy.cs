/*
 * Wraps an inventory-slot mod's grid lookup. The constructor refuses any assembly whose SHA-256
 * differs from the pinned Hash, then binds the static GetSlotInGrid(Vector2i). Ordinary reports a
 * cell as ordinary when that lookup returns null.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace Solrerix.RunicEnchantingCompatibility;

internal sealed class PlayerSlotPolicy
{
    internal const string Id="shudnal.ExtraSlots",Hash="B9A7FF9900F06BBAE33EAAC88F322C65ADC55CB6EB64DC6A556F44D0E9ABDBD1";
    readonly MethodInfo slot;
    internal PlayerSlotPolicy(Assembly assembly)
    {
        // BitConverter yields upper-case hex with dashes, so removing dashes gives the form Hash
        // is written in.
        using(FileStream s=File.OpenRead(assembly.Location))using(SHA256 h=SHA256.Create())if(BitConverter.ToString(h.ComputeHash(s)).Replace("-","")!=Hash)throw new NotSupportedException("Unreviewed ExtraSlots inventory layout.");
        slot=assembly.GetType("ExtraSlots.Slots",true).GetMethod("GetSlotInGrid",BindingFlags.Static|BindingFlags.Public|BindingFlags.NonPublic,null,new[]{typeof(Vector2i)},null)??throw new MissingMethodException("ExtraSlots grid contract changed.");
    }
    internal bool Ordinary(int x,int y)=>slot.Invoke(null,new object[]{new Vector2i(x,y)})==null;
}
