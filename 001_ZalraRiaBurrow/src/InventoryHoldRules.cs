using System;
namespace ZalraRia.Burrow;

public enum HeldWrite{Allow,Refuse,Defer,Neutral}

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
