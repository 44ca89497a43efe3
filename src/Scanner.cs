using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
internal sealed class ThunderbirdInbox{
 private readonly Dictionary<string,Stamp> checkedFiles=new Dictionary<string,Stamp>(StringComparer.OrdinalIgnoreCase);
 private readonly HashSet<string> openedDirs=new HashSet<string>(StringComparer.OrdinalIgnoreCase);private readonly Dictionary<string,DateTime> dirStart=new Dictionary<string,DateTime>(StringComparer.OrdinalIgnoreCase);
 internal static IEnumerable<string> Profiles(string root){var result=new HashSet<string>(StringComparer.OrdinalIgnoreCase);if(!StorageVolumes.CanMonitor(root))return result;string ini=Path.Combine(root,"profiles.ini");if(File.Exists(ini)){bool profile=false;foreach(string raw in File.ReadLines(ini)){string line=raw.Trim();if(line.StartsWith("["))profile=line.StartsWith("[Profile",StringComparison.OrdinalIgnoreCase);if(profile&&line.StartsWith("Path=",StringComparison.OrdinalIgnoreCase)){string v=line.Substring(5).Replace('/',Path.DirectorySeparatorChar);if(v.Length>0)result.Add(Path.GetFullPath(Path.IsPathRooted(v)?v:Path.Combine(root,v)));}}}
 string def=Path.Combine(root,"Profiles");if(result.Count==0&&Directory.Exists(def))foreach(string p in Directory.GetDirectories(def))result.Add(p);return result;}
 private static bool Regular(string p){return(File.GetAttributes(p)&FileAttributes.ReparsePoint)==0;}
 private static long Envelope(Stream s,long position,long end){s.Position=position;bool start=position==0;if(position>0){s.Position--;start=s.ReadByte()==10;}while(s.Position<end){int b=s.ReadByte();if(b<0)break;if(start&&b==70){long at=s.Position-1;if(end-at>=5&&s.ReadByte()==114&&s.ReadByte()==111&&s.ReadByte()==109&&s.ReadByte()==32)return at;s.Position=at+1;}
start=b==10;}return end;}
 private static long Snapshot(string input,string dest,Stamp current,Stamp previous,CancellationToken token,out bool shortened){const long limit=32L<<20;long start=Math.Max(0,current.Length-limit);bool sameFile=previous!=null&&previous.Created==current.Created&&previous.Length<current.Length;shortened=start>(sameFile?previous.Length:0);using(FileStream s=new FileStream(input,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,1<<16)){if(sameFile&&previous.Length>=start&&Envelope(s,previous.Length,Math.Min(current.Length,previous.Length+6))==previous.Length)start=previous.Length;else if(start>0)start=Envelope(s,start,current.Length);if(start==current.Length)return 0;s.Position=start;using(FileStream d=new FileStream(dest,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] b=new byte[1<<16];long remaining=current.Length-start;while(remaining>0){token.ThrowIfCancellationRequested();int n=s.Read(b,0,(int)Math.Min(remaining,b.Length));if(n==0)throw new IOException("Archivio Thunderbird modificato durante la lettura.");d.Write(b,0,n);remaining-=n;}return current.Length-start;}}}
 internal string Scan(string root,CancellationToken token,ScanProgress progress){
  string work=Path.Combine(App.Profile,"posta-"+Guid.NewGuid().ToString("N"));var files=new Dictionary<string,Stamp>(StringComparer.OrdinalIgnoreCase);var paths=new List<string>();var scannedDirs=new List<string>();int found=0,trimmed=0,skipped=0;
  Directory.CreateDirectory(work);try{foreach(string profile in Profiles(root))foreach(string area in new[]{"ImapMail","Mail"}){string mail=Path.Combine(profile,area);if(!StorageVolumes.CanMonitor(mail)||!Directory.Exists(mail)||!Regular(mail))continue;
    foreach(string account in Directory.EnumerateDirectories(mail)){token.ThrowIfCancellationRequested();if(!Regular(account))continue;
     foreach(string p in Directory.EnumerateFileSystemEntries(account).Where(p=>Path.GetFileName(p).Equals("INBOX",StringComparison.OrdinalIgnoreCase))){if(!Regular(p))continue;found++;
      if(File.Exists(p)){try{var current=new Stamp(p);Stamp old;if(checkedFiles.TryGetValue(p,out old)&&current.Same(old))continue;string dest=Path.Combine(work,"inbox-"+found+".mbox");bool cut;long captured=Snapshot(p,dest,current,old,token,out cut);if(cut)trimmed++;if(captured>0)paths.Add(dest);if(current.Same(new Stamp(p)))files[p]=current;else skipped++;}catch(IOException){skipped++;}catch(UnauthorizedAccessException){skipped++;}continue;}
      foreach(string part in new[]{"cur","new"}){string maildir=Path.Combine(p,part);if(!Directory.Exists(maildir)||!Regular(maildir))continue;bool firstScan=!openedDirs.Contains(maildir);if(!dirStart.ContainsKey(maildir))dirStart[maildir]=DateTime.UtcNow.AddMinutes(-2);var ordered=new DirectoryInfo(maildir).EnumerateFiles().Where(f=>(f.Attributes&FileAttributes.ReparsePoint)==0).OrderByDescending(f=>f.LastWriteTimeUtc);var files2=ordered.Take(25).ToList();if(!firstScan)files2.AddRange(ordered.Skip(25).TakeWhile(f=>f.LastWriteTimeUtc>=dirStart[maildir]));
        foreach(FileInfo fi in files2){if(paths.Count>=250)break;token.ThrowIfCancellationRequested();var current=new Stamp(fi.FullName);Stamp old;if(!current.Same(checkedFiles.TryGetValue(fi.FullName,out old)?old:null)){files[fi.FullName]=current;paths.Add(fi.FullName);}}scannedDirs.Add(maildir);}}}}
   if(found==0)return"Thunderbird · nessuna Posta in arrivo sincronizzata trovata nei percorsi standard del profilo.";
   string result=paths.Count==0?"":MailScan.Files(paths.ToArray(),token,progress,"Posta Thunderbird");bool done=!result.Contains("Analisi incompleta")&&!result.Contains("Copertura da verificare");if(done)foreach(KeyValuePair<string,Stamp> item in files)checkedFiles[item.Key]=item.Value;
   if(done)foreach(string dir in scannedDirs)openedDirs.Add(dir);if(trimmed>0||skipped>0)result+="\r\nControllo parziale · archivi limitati ai messaggi interi negli ultimi 32 MiB: "+trimmed+" · accessi da riprovare: "+skipped+".";return result.Trim();
  }finally{Directory.Delete(work,true);}}
 internal sealed class Stamp{internal long Length;internal long Modified;internal long Created;
  internal Stamp(string path){FileInfo f=new FileInfo(path);Length=f.Length;Modified=f.LastWriteTimeUtc.Ticks;Created=f.CreationTimeUtc.Ticks;}
  internal bool Same(Stamp other){return other!=null&&Length==other.Length&&Modified==other.Modified&&Created==other.Created;}}
}
internal static class TrialAccess {
 internal const string Origin="https://licenze.renverio.example";
 private const int TrialSeconds=60*60*24*15;private static readonly Stopwatch clock=Stopwatch.StartNew();private static readonly object gate=new object(),network=new object();private static double deadline,nextCheck;private static bool checking;private static string message="Verifica della prova in corso…";
 private static string Device(){using(RegistryKey root=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64))using(RegistryKey key=root.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")){Guid id;if(key==null||!Guid.TryParse(Convert.ToString(key.GetValue("MachineGuid")),out id))throw new InvalidOperationException("Identificativo Windows non disponibile.");return App.HashText("RenveRio Security trial v1|"+id.ToString("D")).ToLowerInvariant();}}
 private static int ValidRemaining(Dictionary<string,object> response){int seconds;string kind=App.Str(response,"kind");if(App.Str(response,"edition")!="BASE"||(kind!="trial"&&kind!="none")||!int.TryParse(App.Str(response,"remaining"),NumberStyles.None,CultureInfo.InvariantCulture,out seconds)||seconds<0||seconds>TrialSeconds||(kind=="none"&&seconds!=0))throw new InvalidOperationException("Risposta del servizio di prova non valida.");return seconds;}
 internal static string Refresh(bool start){lock(network){var body=new Dictionary<string,object>{{"device_id",Device()},{"edition","BASE"}};string url=Origin+(start?"/trial/start":"/trial/status");double sample=clock.Elapsed.TotalSeconds;var response=App.Obj(Http.JsonRequest(url,body));int remaining=ValidRemaining(response);lock(gate){deadline=sample+remaining;nextCheck=clock.Elapsed.TotalSeconds+(remaining>0?240:12);string end=App.Date(App.Str(response,"expires"));message=App.Str(response,"kind")=="none"?"Avvia la prova gratuita di 15 giorni.":remaining>0?"Prova attiva fino al "+end+".":"Prova terminata il "+end+".";return message;}}}
 internal static bool Allowed{get{lock(gate){double now=clock.Elapsed.TotalSeconds;if(!checking&&now>=nextCheck){checking=true;nextCheck=now+12;ThreadPool.QueueUserWorkItem(_=>{try{Refresh(false);}catch{lock(gate){if(clock.Elapsed.TotalSeconds>=deadline)message="Collegati a Internet per verificare la prova.";}}finally{lock(gate)checking=false;}});}return now<deadline;}}}
 internal static string Message{get{lock(gate)return message;}}
}
internal static class Native{[StructLayout(LayoutKind.Sequential)]internal struct BasicLimits{public long ProcessTime;public long JobTime;public uint Flags;public UIntPtr MinWS,MaxWS;public uint Active;public UIntPtr Affinity;public uint Priority,Scheduling;}
 [StructLayout(LayoutKind.Sequential)]internal struct JobLimits{public BasicLimits Basic;public ulong Rops,Wops,Oop,Rbytes,Wbytes,Obytes;public UIntPtr ProcMem,JobMem,PeakProc,PeakJob;}
 [DllImport("kernel32",SetLastError=true,CharSet=CharSet.Unicode)]internal static extern IntPtr CreateJobObject(IntPtr security,string name);
 [DllImport("kernel32",SetLastError=true)]internal static extern bool SetInformationJobObject(IntPtr job,int what,ref JobLimits limits,uint size);
 [DllImport("kernel32",SetLastError=true)]internal static extern bool AssignProcessToJobObject(IntPtr job,IntPtr process);
[DllImport("kernel32",SetLastError=true)]internal static extern bool CloseHandle(IntPtr handle);}
