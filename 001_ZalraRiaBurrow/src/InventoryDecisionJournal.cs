/*
 * Keeps an append-only, checksummed file of inventory decision records keyed by ID, where each
 * record moves from Prepared to Decided and then to Committed or Aborted, and a Prepared record
 * may also go straight to Aborted. Opening a journal replays every frame through Read, which
 * checks the signature, length, SHA-256 and transition rules, rebuilds the in-memory records and
 * frame offsets, and trims a torn tail; it then loads a sidecar settled index. Prepare, Transition
 * and Decide each write a full new frame through Append before changing memory, and a failed write
 * faults the instance. ArchiveSettled moves finished records into an archive generation and the
 * settled index, then compacts the live file in place.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace ZalraRia.Burrow;

/// <summary>
/// Holds one FileStream opened with FileShare.Read, so other handles may read the file but not
/// write it until Dispose.
/// </summary>
public sealed class InventoryDecisionJournal:IDisposable{
 /// <summary>
 /// Each frame on disk is a 4-byte Magic, a 4-byte payload length, the payload and a 32-byte
 /// SHA-256, so it adds 40 bytes of overhead; payloads are capped at 4 MiB and the whole file at
 /// 256 MiB.
 /// </summary>
 const int Magic=0x42575231,MaxFrame=4*1024*1024;const long MaxFile=256L*1024*1024;
 /// <summary>
 /// records holds the latest record per ID, and frames lists each frame's ID, start offset and byte
 /// length in file order; only Read fills frames, and ArchiveSettled copies frames byte for byte
 /// using those offsets.
 /// </summary>
 readonly FileStream stream;readonly Dictionary<string,InventoryDecisionRecord>records=new(StringComparer.Ordinal);readonly List<(string Id,long Start,long Length)>frames=new();
 /// <summary>
 /// IDs loaded from the settled index with their fingerprint and terminal state; Prepare refuses
 /// any ID found here, so an archived ID cannot be prepared again.
 /// </summary>
 readonly Dictionary<string,(string Fingerprint,InventoryDecision State)>settled=new(StringComparer.Ordinal);
 /// <summary>
 /// faulted is set when Append throws and is never cleared, so every later write on this instance
 /// is refused.
 /// </summary>
 readonly int capacity;bool disposed,faulted;
  public InventoryDecisionJournal(string path,int capacity=4096):this(path,capacity,false){}
  /// <summary>
  /// With readOnly, FileMode.Open makes a missing file throw, and Truncate throws on a torn tail
  /// instead of cutting it.
  /// </summary>
  InventoryDecisionJournal(string path,int capacity,bool readOnly){
   // Capacity must be 1 to 4096; for example, 0 or 5000 throws before any file is touched.
   if(capacity<1 || capacity>4096)throw new ArgumentOutOfRangeException(nameof(capacity));this.capacity=capacity;
   Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
   stream=new FileStream(path,readOnly?FileMode.Open:FileMode.OpenOrCreate,readOnly?FileAccess.Read:FileAccess.ReadWrite,FileShare.Read);
   // If replay or the settled index throws, the half-built object is never returned, so the stream
   // is closed here.
   try{Read();ReadSettled(path+SettledSuffix);}catch{stream.Dispose();throw;}
  }
  /// <summary>
  /// Copies the whole live journal beside it for a record that is currently Decided and returns the
  /// copy's path. An existing copy is reused only if reopening it shows the same decided record;
  /// otherwise a temporary copy is written, verified, published and verified again.
  /// </summary>
  public string BackupRecovery(string id){
   var record=Find(id);if(disposed||faulted||record is null||record.State!=InventoryDecision.Decided)throw new InvalidOperationException("Inactive recovery record.");
   string digest;
   using(SHA256 recoveryHash=SHA256.Create())digest=BitConverter.ToString(recoveryHash.ComputeHash(Encoding.UTF8.GetBytes(id))).Replace("-","");
   // The name adds 78 characters to the journal path: ".recovery-", a 64-character hex digest of
   // the ID, and ".bak".
   string backup=stream.Name+".recovery-"+digest+".bak";stream.Flush(true);
   if(File.Exists(backup)&&RecoveryBackupMatches(backup,record))return backup;
   // Long paths switch to a shorter name in the same directory; hashing the journal's file name
   // with the ID keeps two journals in one folder from sharing a name.
   if(backup.Length>220){
    using(SHA256 canonical=SHA256.Create())digest=BitConverter.ToString(canonical.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFileName(stream.Name)+"\n"+id))).Replace("-","");
    backup=Path.Combine(Path.GetDirectoryName(stream.Name)!,"recovery-"+digest+".bak");
    if(File.Exists(backup)&&RecoveryBackupMatches(backup,record))return backup;
   }
   // The temporary file sits in the backup's own directory, so Move and Replace stay within one
   // folder.
   var temporary=Path.Combine(Path.GetDirectoryName(backup)!,"recovery-"+Guid.NewGuid().ToString("N")+".tmp");
   using(var copy=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
    // CopyTo reads from offset 0 to the end; restoring Position in finally keeps the append
    // position even if the copy throws.
    long position=stream.Position;try{stream.Position=0;stream.CopyTo(copy);copy.Flush(true);}finally{stream.Position=position;}
   }
   if(!RecoveryBackupMatches(temporary,record))throw new IOException("Recovery backup verification failed.");
   // A matching backup found at this point is returned as it is; a mismatching one is swapped out
   // by File.Replace and kept under a recovery.interrupted name.
   if(File.Exists(backup)){
    if(RecoveryBackupMatches(backup,record))return backup;
    File.Replace(temporary,backup,Path.Combine(Path.GetDirectoryName(backup)!,"recovery.interrupted-"+Guid.NewGuid().ToString("N")));
   }else File.Move(temporary,backup);
   if(!RecoveryBackupMatches(backup,record))throw new IOException("Recovery backup publication failed.");
   return backup;
  }
  // The independently opened snapshot must still hold the decided record with the
  // same source, fingerprint, deadline, before and after images, and metadata.
  bool RecoveryBackupMatches(string path,InventoryDecisionRecord current){
   // The snapshot opens with this journal's capacity, so a copy that holds more records fails
   // replay; only InvalidDataException becomes false, and other I/O errors propagate.
   try{using var snapshot=new InventoryDecisionJournal(path,capacity,true);
    return snapshot.Find(current.Id) is {State:InventoryDecision.Decided} old&&old.Source==current.Source&&
     old.Fingerprint==current.Fingerprint&&old.Deadline==current.Deadline&&
     old.Before.SequenceEqual(current.Before)&&old.After.SequenceEqual(current.After)&&
     old.Metadata.SequenceEqual(current.Metadata);
   }catch(InvalidDataException){return false;}
  }
 /// <summary>
 /// Uses the largest capacity and opens read-only, so a torn tail throws instead of being trimmed.
 /// </summary>
 public static IReadOnlyList<InventoryDecisionRecord>ReadArchived(string path){
  using var journal=new InventoryDecisionJournal(path,4096,true);return journal.Snapshot();
 }
 /// <summary>
 /// Returns the live instance; Transition and Decide accept only this exact object.
 /// </summary>
 public InventoryDecisionRecord?Find(string id)=>records.TryGetValue(id,out var r)?r:null;
 /// <summary>
 /// Reports an ID only when it is settled and absent from the live journal; on a miss it returns
 /// false with an empty fingerprint and Rejected.
 /// </summary>
 public bool TryGetSettled(string id,out string fingerprint,out InventoryDecision state){
  if(!records.ContainsKey(id) && settled.TryGetValue(id,out var f)){fingerprint=f.Fingerprint;state=f.State;return true;}
  fingerprint="";state=InventoryDecision.Rejected;return false;
 }
 /// <summary>
 /// Exposes the dictionary's own key collection, not a copy.
 /// </summary>
 public IEnumerable<string> SettledIds=>settled.Keys;
 /// <summary>
 /// The array is new, but its elements are the live records whose State changes on later
 /// transitions.
 /// </summary>
 public IReadOnlyList<InventoryDecisionRecord>Snapshot()=>Array.AsReadOnly(records.Values.ToArray());
 /// <summary>
 /// Admission keeps room for one maximum frame: the file must be shorter than 256 MiB minus 4 MiB.
 /// </summary>
 public bool CanAdmit=>!disposed && !faulted && records.Count<capacity && stream.Length<MaxFile-MaxFrame;
 /// <summary>
 /// The Prepared frame is written before the ID enters records, so if Append throws the ID stays
 /// unknown and the journal is faulted.
 /// </summary>
 public InventoryDecisionRecord Prepare(string id,string source,string fingerprint,double deadline,byte[] before,byte[] after,byte[]?metadata=null){
  Text(id);Text(source);Text(fingerprint);
  // Each image may be at most 2,097,152 − 16,384 = 2,080,768 bytes and metadata 16,384, so two
  // full images, metadata and three 512-character strings still fit in one 4 MiB payload.
  if(!CanAdmit || records.ContainsKey(id) || settled.ContainsKey(id) || double.IsNaN(deadline)|| double.IsInfinity(deadline)|| before is null||after is null||before.Length>MaxFrame/2-16*1024||after.Length>MaxFrame/2-16*1024 || (metadata?.Length??0)>16*1024)
   throw new InvalidOperationException("Journal admission denied.");
  var r=new InventoryDecisionRecord(id,source,fingerprint,deadline,before,after,InventoryDecision.Prepared,metadata);
  Append(r);records.Add(id,r);return r;
 }
 /// <summary>
 /// Disk is written first and State changes only after Append succeeds, so memory never runs ahead
 /// of the file; asking for the current state is a no-op that writes nothing.
 /// </summary>
 public void Transition(InventoryDecisionRecord record,InventoryDecision next){
  if(disposed || faulted || !records.TryGetValue(record.Id,out var held) || !ReferenceEquals(record,held))throw new InvalidOperationException("Inactive journal record.");
  if(!Allowed(record.State,next))throw new InvalidOperationException("Invalid durable inventory transition.");
  if(next==record.State)return;
  var r=new InventoryDecisionRecord(record.Id,record.Source,record.Fingerprint,record.Deadline,record.Before,record.After,next,record.Metadata);
  Append(r);record.State=next;
 }
 /// <summary>
 /// Moves Prepared to Decided with replacement images; replay accepts changed images only for this
 /// Prepared-to-Decided step.
 /// </summary>
 public void Decide(InventoryDecisionRecord record,byte[] before,byte[] after){
  if(disposed || faulted || !records.TryGetValue(record.Id,out var held) || !ReferenceEquals(record,held))throw new InvalidOperationException("Inactive journal record.");
  if(record.State!=InventoryDecision.Prepared || before is null || after is null || before.Length>MaxFrame/2-16*1024 || after.Length>MaxFrame/2-16*1024)
   throw new InvalidOperationException("Invalid durable inventory transition.");
  var decided=new InventoryDecisionRecord(record.Id,record.Source,record.Fingerprint,record.Deadline,
   before,after,InventoryDecision.Decided,record.Metadata);
  // Rebase and State run only after the frame is durable, matching the order in Transition.
  Append(decided);record.Rebase(before,after);record.State=InventoryDecision.Decided;
 }
 /// <summary>
 /// Same-state steps are allowed; Prepared may go to Decided or Aborted, and Decided to Committed
 /// or Aborted. Committed and Aborted are terminal, so, for example, Prepared to Committed is
 /// false.
 /// </summary>
 static bool Allowed(InventoryDecision old,InventoryDecision next)=>old==next||old==InventoryDecision.Prepared&&(next==InventoryDecision.Decided||next==InventoryDecision.Aborted)||old==InventoryDecision.Decided&&(next==InventoryDecision.Committed||next==InventoryDecision.Aborted);
 /// <summary>
 /// Rejects null, blank, over 512 UTF-16 characters, or containing NUL, CR or LF, and throws
 /// InvalidDataException even when called from Prepare.
 /// </summary>
 static void Text(string value){if(string.IsNullOrWhiteSpace(value)||value.Length>512||value.IndexOfAny(new[]{'\0','\r','\n'})>=0)throw new InvalidDataException("Invalid journal identity.");}
 /// <summary>
 /// Writes version 2, which is the only version that carries metadata, with length-prefixed UTF-8
 /// strings.
 /// </summary>
 void Append(InventoryDecisionRecord record){
  try{
   using var ms=new MemoryStream();using(var w=new BinaryWriter(ms,Encoding.UTF8,true)){
    w.Write(2);w.Write(record.Id);w.Write(record.Source);w.Write(record.Fingerprint);w.Write(record.Deadline);w.Write((int)record.State);WriteImage(w,record.Before);WriteImage(w,record.After);WriteImage(w,record.Metadata);
   }
   var payload=ms.ToArray();
   // The 40 is the frame overhead: magic, length and hash.
   if(payload.Length>MaxFrame || stream.Length+payload.Length+40>MaxFile)throw new IOException("Journal storage capacity reached.");
   // leaveOpen keeps the journal stream alive after the writer is disposed.
   using(var w=new BinaryWriter(stream,Encoding.UTF8,true)){w.Write(Magic);w.Write(payload.Length);w.Write(payload);using var hash=SHA256.Create();w.Write(hash.ComputeHash(payload));w.Flush();}
   stream.Flush(true);
  }catch{faulted=true;throw;}
 }
 static void WriteImage(BinaryWriter writer,byte[] image){writer.Write(image.Length);writer.Write(image);}
 /// <summary>
 /// Rejects negative lengths, lengths above 2,096,128 (MaxFrame/2 − 1024), and lengths beyond the
 /// bytes left in the payload.
 /// </summary>
 static byte[] ReadImage(BinaryReader reader){
  int length=reader.ReadInt32();if(length<0||length>MaxFrame/2-1024||length>reader.BaseStream.Length-reader.BaseStream.Position)throw new InvalidDataException("Invalid inventory image.");
  return reader.ReadBytes(length);
 }
 void Read(){
  if(stream.Length>MaxFile)throw new InvalidDataException("Journal too large.");
  long complete=0;using(var r=new BinaryReader(stream,Encoding.UTF8,true))while(stream.Position<stream.Length){
   // Fewer than 8 bytes means a header cut off mid-write, so the file is cut back to the end of
   // the last complete frame.
   if(stream.Length-stream.Position<8){Truncate(complete);return;}
   // A full header with the wrong signature is treated as corruption and throws; it is not
   // trimmed.
   if(r.ReadInt32()!=Magic)throw new InvalidDataException("Journal frame signature mismatch.");
   int length=r.ReadInt32();if(length<0||length>MaxFrame)throw new InvalidDataException("Journal frame exceeds bounds.");
   // A frame of length 1000 needs 1032 more bytes after its header; anything shorter is a torn
   // tail.
   if(stream.Length-stream.Position<length+32){Truncate(complete);return;}
   var payload=r.ReadBytes(length);var recorded=r.ReadBytes(32);
   // A complete frame with a bad hash throws rather than being cut off.
   using(var hash=SHA256.Create()) if(!recorded.SequenceEqual(hash.ComputeHash(payload)))throw new InvalidDataException("Journal frame checksum mismatch.");
   InventoryDecisionRecord parsed;
   try{using var ms=new MemoryStream(payload);using var br=new BinaryReader(ms,Encoding.UTF8);
    // Version 1 payloads carry no metadata, which is read as empty.
    int version=br.ReadInt32();if(version!=1&&version!=2)throw new InvalidDataException("Unknown journal version.");
    string id=br.ReadString(),src=br.ReadString(),fp=br.ReadString();Text(id);Text(src);Text(fp);double deadline=br.ReadDouble();
    if(double.IsNaN(deadline)||double.IsInfinity(deadline))throw new InvalidDataException("Invalid deadline.");
    var state=(InventoryDecision)br.ReadInt32();if(state!=InventoryDecision.Prepared && state!=InventoryDecision.Decided && state!=InventoryDecision.Committed && state!=InventoryDecision.Aborted)throw new InvalidDataException("Invalid decision state.");
    var before=ReadImage(br);var after=ReadImage(br);var metadata=version==2?ReadImage(br):Array.Empty<byte>();
     if(metadata.Length>16*1024)throw new InvalidDataException("Journal metadata exceeds bounds.");
    parsed=new InventoryDecisionRecord(id,src,fp,deadline,before,after,state,metadata);if(ms.Position!=ms.Length)throw new InvalidDataException("Journal record has trailing bytes.");
   }catch(EndOfStreamException ex){throw new InvalidDataException("Invalid complete journal frame.",ex);}
   // A repeated ID must keep its source, fingerprint, deadline and metadata and follow Allowed;
   // the images may differ only when Prepared is superseded by Decided.
   if(records.TryGetValue(parsed.Id,out var old)){
    bool supersedes=old.State==InventoryDecision.Prepared&&parsed.State==InventoryDecision.Decided;
    if(parsed.Source!=old.Source||parsed.Fingerprint!=old.Fingerprint||parsed.Deadline!=old.Deadline||(!supersedes&&(!parsed.Before.SequenceEqual(old.Before)||!parsed.After.SequenceEqual(old.After)))||!parsed.Metadata.SequenceEqual(old.Metadata)||!Allowed(old.State,parsed.State))throw new InvalidDataException("Conflicting journal history.");
   }else if(records.Count>=capacity||parsed.State!=InventoryDecision.Prepared)throw new InvalidDataException("Invalid journal admission history.");
   // complete advances only after a frame passes every check, so Truncate never cuts into an
   // accepted frame.
   records[parsed.Id]=parsed;frames.Add((parsed.Id,complete,stream.Position-complete));complete=stream.Position;
  }
  // Leaves the stream at the end so Append adds frames after the last one.
  stream.Position=stream.Length;
 }
  // Settled index: one UTF-8 line per settled record, carrying its ID, fingerprint
  // and terminal state. Each complete line is validated independently; a torn,
  // unterminated tail line is ignored.
  public const string SettledSuffix=".settled";
 public const string ArchiveMarkerSuffix=".archive-1.done";
 public const string DurableSuffix=".durable";
  /// <summary>
  /// Base64 keeps tabs and newlines inside values from breaking the tab-separated, newline-ended
  /// index lines.
  /// </summary>
  static string Field(string value)=>Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
  static string Unfield(string value)=>Encoding.UTF8.GetString(Convert.FromBase64String(value));
  /// <summary>
  /// Text after the last newline is ignored, and a later line for the same ID overwrites an earlier
  /// one.
  /// </summary>
  void ReadSettled(string path){
   if(!File.Exists(path))return;
   string text=File.ReadAllText(path,Encoding.UTF8);
   int end=text.LastIndexOf('\n');if(end<0)return;
   string[] lines=text.Substring(0,end).Split('\n');
   for(int i=0;i<lines.Length;i++){string line=lines[i];if(line.Length==0)continue;
    string[] parts=line.Split('\t');if(parts.Length!=4||parts[0]!="S1")throw new InvalidDataException("Invalid settled record index.");
    string id,fp;try{id=Unfield(parts[1]);fp=Unfield(parts[2]);}catch(FormatException ex){throw new InvalidDataException("Invalid settled record index.",ex);}
    Text(id);Text(fp);
    // NumberStyles.None rejects signs and whitespace; only Committed or Aborted are valid.
    if(!int.TryParse(parts[3],NumberStyles.None,CultureInfo.InvariantCulture,out int rawState) || (rawState!=(int)InventoryDecision.Committed && rawState!=(int)InventoryDecision.Aborted))throw new InvalidDataException("Invalid settled record state.");
    settled[id]=(fp,(InventoryDecision)rawState);}
  }
  /// <summary>
  /// Reads the D1 lines that hold base64 IDs; an unterminated tail is ignored, and a file with no
  /// newline yields an empty set.
  /// </summary>
  public static HashSet<string>ReadDurable(string path){
   var result=new HashSet<string>(StringComparer.Ordinal);string file=path+DurableSuffix;
   if(!File.Exists(file))return result;
   string text=File.ReadAllText(file,Encoding.UTF8);int end=text.LastIndexOf('\n');if(end<0)return result;
   foreach(string line in text.Substring(0,end).Split('\n')){
    if(line.Length==0)continue;string[] parts=line.Split('\t');
    if(parts.Length!=2||parts[0]!="D1")throw new InvalidDataException("Invalid durable receipt list.");
    string id;
    try{id=Unfield(parts[1]);}catch(FormatException ex){throw new InvalidDataException("Invalid durable receipt list.",ex);}
    Text(id);result.Add(id);
   }return result;
  }
  /// <summary>
  /// Every ID is checked before anything is written, and an empty sequence writes nothing, not even
  /// a torn-line trim.
  /// </summary>
  public static void AppendDurable(string path,IEnumerable<string>ids){
   var builder=new StringBuilder();
   foreach(string id in ids){Text(id);builder.Append("D1\t").Append(Field(id)).Append('\n');}
   if(builder.Length==0)return;
   CutTornLine(path+DurableSuffix);
   using(var file=new FileStream(path+DurableSuffix,FileMode.Append,FileAccess.Write,FileShare.Read)){
    byte[]bytes=Encoding.UTF8.GetBytes(builder.ToString());file.Write(bytes,0,bytes.Length);file.Flush(true);
   }
  }
  /// <summary>
  /// Truncates just past the last newline; a file with no newline at all gives LastIndexOf −1, so
  /// the cut is 0 and the file is emptied.
  /// </summary>
  static void CutTornLine(string file){
   if(!File.Exists(file))return;byte[]bytes=File.ReadAllBytes(file);
   if(bytes.Length!=0&&bytes[^1]!=(byte)'\n'){
    int cut=Array.LastIndexOf(bytes,(byte)'\n')+1;
    using var writer=new FileStream(file,FileMode.Open,FileAccess.Write,FileShare.None);writer.SetLength(cut);writer.Flush(true);
   }
  }
  // Archives only frames whose ID is settled, copying the source frame bytes
  // verbatim, so any future frame-format version round-trips unchanged. The
  // backup copy is written and verified first; the settled index is published
  // before the compacted current-generation copy replaces the source with one
  // atomic File.Replace.
  // Returns the number of records archived.
  public static int ArchiveSettled(string path,Func<DateTime>?clock=null,Func<string,bool>?durable=null){
   // The clock is read once, and that one moment names both the backup folder and the archive
   // generation.
   var now=clock??(()=>DateTime.UtcNow);DateTime utc=now();
   if(!File.Exists(path))return 0;
   var finished=new Dictionary<string,(string,InventoryDecision)>(StringComparer.Ordinal);
   List<(string Id,long Start,long Length)> frames;byte[] bytes;
   // This read-write open replays the file, trimming any torn tail, and is closed before the bytes
   // are read, so the frame offsets match the bytes.
   using(var scan=new InventoryDecisionJournal(path)){
    frames=new List<(string,long,long)>(scan.frames);
    foreach(var record in scan.records.Values)
     if(record.State==InventoryDecision.Aborted || (record.State==InventoryDecision.Committed && durable is not null && durable(record.Id)))
      finished[record.Id]=(record.Fingerprint,record.State);
   }
   if(finished.Count==0)return 0;
   string source=Path.GetFullPath(path),directory=Path.GetDirectoryName(source)!,name=Path.GetFileName(source);
   bytes=File.ReadAllBytes(source);string timestamp=utc.Ticks.ToString(CultureInfo.InvariantCulture);
   // The marker stores the backup path; once it exists, later runs skip the backup step.
   if(!File.Exists(source+ArchiveMarkerSuffix)){
    string backups=Path.Combine(directory,"backups",utc.ToString("yyyyMMdd-HHmmss",CultureInfo.InvariantCulture));
    Directory.CreateDirectory(backups);string backup=Path.Combine(backups,name);
    // A second run within the same second reuses the folder, so the ticks are added to the name.
    if(File.Exists(backup))backup+="."+timestamp;
    using(var file=new FileStream(backup,FileMode.CreateNew,FileAccess.Write,FileShare.None)){file.Write(bytes,0,bytes.Length);file.Flush(true);}
    if(!File.ReadAllBytes(backup).SequenceEqual(bytes))throw new IOException("Journal backup does not match; nothing archived.");
    File.WriteAllText(source+ArchiveMarkerSuffix,backup+"\n",Encoding.UTF8);
   }
   string archive=Path.Combine(directory,"archive");Directory.CreateDirectory(archive);
   string generation=Path.Combine(archive,name+"."+timestamp+".bin");
    // Adds -1, -2 and so on until the generation name is unused.
    for(int suffix=1;File.Exists(generation);suffix++)generation=Path.Combine(archive,name+"."+timestamp+"-"+suffix.ToString(CultureInfo.InvariantCulture)+".bin");
    byte[] settledFrames=Collect(inFinished:true,ref bytes,ref frames,ref finished);
    using(var file=new FileStream(generation,FileMode.CreateNew,FileAccess.Write,FileShare.None)){file.Write(settledFrames,0,settledFrames.Length);file.Flush(true);}
    var lines=new StringBuilder();
    // A crash can leave an archiver-written settled file without its newline tail.
    // New settled records are independent, so trim only that unterminated tail
    // before appending; complete older records are never rewritten.
    string settledPath=source+SettledSuffix;
    CutTornLine(settledPath);
    foreach(var settled in finished)lines.Append("S1\t").Append(Field(settled.Key)).Append('\t').Append(Field(settled.Value.Item1)).Append('\t').Append(((int)settled.Value.Item2).ToString(CultureInfo.InvariantCulture)).Append('\n');
    // Publish (line + flush) entirely before the generation replace and never
    // overwrite an existing index; a duplicated settled line left by an earlier
    // interrupted run carries the same fact, so reading it twice is harmless.
    using(var file=new FileStream(settledPath,FileMode.Append,FileAccess.Write,FileShare.Read)){
     var data=Encoding.UTF8.GetBytes(lines.ToString());file.Write(data,0,data.Length);file.Flush(true);
    }
    // Collects the frames whose IDs were not finished, in their original order, to form the new
    // live file.
    byte[] compacted=Collect(inFinished:false,ref bytes,ref frames,ref finished);
    string temporary=source+".compact";
    using(var file=new FileStream(temporary,FileMode.Create,FileAccess.Write,FileShare.None)){file.Write(compacted,0,compacted.Length);file.Flush(true);}
    // Swaps the compacted file over the source in one step, with no backup copy, since the earlier
    // backup already holds the full file.
    File.Replace(temporary,source,null);
    return finished.Count;
  }
  /// <summary>
  /// The int casts hold because MaxFile keeps every offset under 256 MiB; frames are copied in file
  /// order.
  /// </summary>
  static byte[] Collect(bool inFinished,ref byte[] bytes,ref List<(string Id,long Start,long Length)> frames,ref Dictionary<string,(string,InventoryDecision)> finished){
   using var ms=new MemoryStream();
   foreach(var frame in frames)if(finished.ContainsKey(frame.Id)==inFinished)ms.Write(bytes,(int)frame.Start,(int)frame.Length);
   return ms.ToArray();
  }
 /// <summary>
 /// Cuts the file back to the last complete frame; a read-only stream cannot do this and throws.
 /// </summary>
 void Truncate(long complete){if(!stream.CanWrite)throw new InvalidDataException("Incomplete immutable journal copy.");stream.SetLength(complete);stream.Position=complete;stream.Flush(true);}
 /// <summary>
 /// Calling Dispose more than once is harmless.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;stream.Dispose();}
}

/// <summary>
/// Copies the byte arrays on the way in and on the way out, so callers cannot change stored images;
/// only the journal can change State or the images.
/// </summary>
public sealed class InventoryDecisionRecord
{
    private byte[] before;
    private byte[] after;
    private readonly byte[] metadata;
    public string Id { get; }
    public string Source { get; }
    public string Fingerprint { get; }
    public double Deadline { get; }
    public InventoryDecision State { get; internal set; }
    /// <summary>
    /// Every read allocates a new copy, so store the result rather than reading the property in a
    /// loop.
    /// </summary>
    public byte[] Before => (byte[])before.Clone();
    public byte[] After => (byte[])after.Clone();
    public byte[] Metadata => (byte[])metadata.Clone();

    internal InventoryDecisionRecord(string id, string source, string fingerprint, double deadline,
        byte[] before, byte[] after, InventoryDecision state, byte[] metadata = null)
    {
        Id = id;
        Source = source;
        Fingerprint = fingerprint;
        Deadline = deadline;
        this.before = (byte[])before.Clone();
        this.after = (byte[])after.Clone();
        // Null metadata becomes an empty array, which is the same value a version 1 frame replays
        // to.
        this.metadata = metadata == null ? Array.Empty<byte>() : (byte[])metadata.Clone();
        State = state;
    }

    /// <summary>
    /// Called only by Decide, after the Decided frame is on disk.
    /// </summary>
    internal void Rebase(byte[] before, byte[] after)
    {
        this.before = (byte[])before.Clone();
        this.after = (byte[])after.Clone();
    }
}
