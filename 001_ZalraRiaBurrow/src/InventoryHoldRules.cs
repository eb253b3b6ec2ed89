using System;
namespace ZalraRia.Burrow;

public static class InventoryHoldRules{
 public const int MaxDeferred=256;
 public static HeldWrite Classify(string method,bool returnsVoid)=>Classify(method,returnsVoid,false);
 // `insideLoad` allows every write while a load is in progress; Load itself is
 // always allowed by name.
 public static HeldWrite Classify(string method,bool returnsVoid,bool insideLoad){
  // Names outside Guarded pass through. Matching is exact and case-sensitive.
  if(insideLoad || method=="Load")return HeldWrite.Allow;if(Array.IndexOf(Guarded,method)<0)return HeldWrite.Allow;
  // A guarded method that returns a value is refused; only void calls are deferred.
  if(!returnsVoid)return HeldWrite.Refuse;
  // MoveAll and MoveItemToThis classify as Neutral rather than Defer.
  return method is "MoveAll" or "MoveItemToThis"?HeldWrite.Neutral:HeldWrite.Defer;
 }
 public static readonly string[]Guarded={"AddItem","RemoveItem","RemoveAll","RemoveOneItem","RemoveItemByName","MoveItemToThis","MoveAll","StackAll"};
}

static class IdentityText{
 /// <summary>
 /// The limit is 128 characters, stricter than the journal's 512.
 /// </summary>
 internal static void Validate(string value){
  if(string.IsNullOrWhiteSpace(value)||value.Length>128||value.IndexOfAny(new[]{'\0','\r','\n'})>=0)
   throw new ArgumentException("Invalid storage identity.");
 }
}

public sealed class ItemStackSnapshot {
 public string Id {get;}
 public string ItemId {get;}
 public int Units {get;}
 public string Revision {get;}
 public int Slot {get;}
 /// <summary>
 /// Zero units and slot zero are valid.
 /// </summary>
 public ItemStackSnapshot(string id,string item,int units,string revision,int slot){IdentityText.Validate(id);IdentityText.Validate(item);IdentityText.Validate(revision);if(units<0||slot<0)throw new ArgumentException("Invalid native stack count or slot.");Id=id;ItemId=item;Units=units;Revision=revision;Slot=slot;}
}
