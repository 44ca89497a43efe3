using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class Dashboard : Form {
readonly CanvasView canvas=new CanvasView();
readonly Panel detail=new Panel();
readonly FlowLayoutPanel pages=new FlowLayoutPanel();
readonly NotifyIcon tray;
readonly System.Windows.Forms.Timer timer;
readonly EventWaitHandle bring;
readonly License license=new License();
readonly Font h1=Ink.Font(23,FontStyle.Bold),heading=Ink.Font(13,FontStyle.Bold),normal=Ink.Font(10.5f,FontStyle.Regular),small=Ink.Font(9,FontStyle.Regular);
readonly string last=Path.Combine(App.Profile,"ultima-scansione.json");
readonly string history=Path.Combine(App.Profile,"events.log");
readonly string alerts=Path.Combine(App.Data,"realtime-alerts.log");
readonly List<Card> cards=new List<Card>();
readonly List<FlowLayoutPanel> buttonRows=new List<FlowLayoutPanel>();
readonly AttachmentList volumes=new AttachmentList();
readonly AttachmentList portable=new AttachmentList();
DateTime nextDevices=DateTime.MinValue,nextRelease=DateTime.MinValue;
string announcedVersion="";
DateTime lastForegroundCheck=DateTime.MinValue;
int ticks;
bool exiting,updating,listingVolumes,listingPortable,checkingRelease;
int deviceChange;
ChoiceNotice deviceNotice,updateNotice;
ScanBar scanBar;DataDevice offered,activeMedia;
readonly Queue<KeyValuePair<DataDevice,bool>> accepted=new Queue<KeyValuePair<DataDevice,bool>>();
readonly Queue<KeyValuePair<DataDevice,string>> quickResults=new Queue<KeyValuePair<DataDevice,string>>();
CancellationTokenSource cancel;
volatile string status="";
string page="Panoramica",report="",note="",jobTitle="",receipt="",scanTitle="",scanFailure="";
Panel titleRule;
Label feedback,scanPhase,scanDetail;
ScanProgress scanProgress;
readonly MailGuard mailGuard;
MailPopup mailPopup;
Label mailStatus;
TextBox output,server,code,extra;
bool startNotices,updateFromWindow;

[System.Runtime.InteropServices.DllImport("user32.dll")]static extern bool ReleaseCapture();
[System.Runtime.InteropServices.DllImport("user32.dll")]static extern IntPtr SendMessage(IntPtr handle,int msg,IntPtr wp,IntPtr lp);

internal Dashboard(bool startHidden,EventWaitHandle signal){
bring=signal;
Text=App.Name;Name="RenveRioSecurity";Font=normal;DoubleBuffered=true;
FormBorderStyle=FormBorderStyle.None;AutoScaleMode=AutoScaleMode.None;
Icon=new Icon(Path.Combine(App.Folder,"RenveRio.ico"));
StartPosition=FormStartPosition.CenterScreen;
var wa=Screen.PrimaryScreen.WorkingArea;
int width=Math.Min(1180,(int)(wa.Width*.94));
ClientSize=new Size(width,Math.Min((int)(width*(double)canvas.LayoutMap["size"][1]/canvas.LayoutMap["size"][0]),(int)(wa.Height*.94)));MinimumSize=new Size(Math.Min(800,wa.Width),Math.Min(490,wa.Height));MaximizedBounds=wa;
Controls.Add(canvas);
canvas.SelectItem=Navigate;
canvas.DragTitle=delegate{if(Environment.OSVersion.Platform==PlatformID.Win32NT){ReleaseCapture();SendMessage(Handle,0xa1,new IntPtr(2),IntPtr.Zero);}};
detail.BackColor=Ink.Pale;Controls.Add(detail);detail.BringToFront();detail.Visible=false;
detail.Padding=new Padding(20,12,16,8);
pages.Dock=DockStyle.Fill;pages.FlowDirection=FlowDirection.TopDown;pages.AutoScroll=true;
pages.WrapContents=false;pages.BackColor=Ink.Pale;detail.Controls.Add(pages);
Resize+=delegate{Place();if(WindowState==FormWindowState.Minimized)Hide();};
ContextMenuStrip menu=new ContextMenuStrip();
menu.Items.Add("Apri "+App.Name,null,delegate{ShowApp();});
menu.Items.Add("Protezione e pausa",null,delegate{ShowApp();Open("Protezione");});
menu.Items.Add(new ToolStripSeparator());
menu.Items.Add("Esci dall’interfaccia",null,delegate{
if(cancel!=null){ShowApp();SetNote("Annulla o completa l’operazione prima di uscire.");}
else{exiting=true;Close();}
});
tray=new NotifyIcon{Icon=Icon,Text=App.Name,ContextMenuStrip=menu,Visible=true};
mailGuard=new MailGuard(delegate(string title,string message){
if(!IsHandleCreated||IsDisposed)return;
try{BeginInvoke((Action)delegate{
if(IsDisposed)return;
if(mailPopup!=null&&!mailPopup.IsDisposed)mailPopup.Close();
mailPopup=new MailPopup(title,message);mailPopup.Show();});}
catch(InvalidOperationException){}
});
tray.DoubleClick+=delegate{ShowApp();};
FormClosing+=delegate(object sender,FormClosingEventArgs argument){
if(!exiting&&argument.CloseReason==CloseReason.UserClosing){argument.Cancel=true;Hide();}};
KeyPreview=true;
KeyDown+=delegate(object sender,KeyEventArgs argument){
if(argument.KeyCode==Keys.Escape&&page!="Panoramica"){Open("Panoramica");argument.Handled=true;}};
timer=new System.Windows.Forms.Timer{Interval=500};timer.Tick+=delegate{TickUi();};timer.Start();
if(startHidden)Opacity=0;
Shown+=delegate{startNotices=true;NoticeTick();
mailGuard.Start();
Place();RefreshHome();
if(!startHidden&&!license.Active&&!LicenseAccess.PaidAllowed)Open("Licenza");
if(startHidden){Hide();Opacity=1;}};
}
void ShowApp(){Show();Opacity=1;if(WindowState==FormWindowState.Minimized)WindowState=FormWindowState.Normal;Activate();BringToFront();}
void Place(){if(ClientSize.Width<20||ClientSize.Height<20)return;
detail.Bounds=canvas.Scaled("details");
WidthCards();}

void WidthCards(){int w=Math.Max(220,pages.ClientSize.Width-SystemInformation.VerticalScrollBarWidth-10);
if(titleRule!=null&&!titleRule.IsDisposed)titleRule.Width=Math.Min(54,w);
foreach(Card card in cards){card.MinimumSize=new Size(w,0);card.MaximumSize=new Size(w,0);
foreach(Control control in card.Controls)if(control is Label)control.MaximumSize=new Size(w-36,0);
else if(control is InputFrame||control is ScanBar)control.Width=w-card.Padding.Horizontal-4;}
foreach(FlowLayoutPanel row in buttonRows){row.MaximumSize=new Size(w-36,0);row.MinimumSize=new Size(0,0);}}
void TickUi(){
try{if(bring.WaitOne(0)){ShowApp();
if(!checkingRelease&&DateTime.UtcNow-lastForegroundCheck>TimeSpan.FromMinutes(5)){
lastForegroundCheck=DateTime.UtcNow;nextRelease=DateTime.MinValue;}}
NoticeTick();
if(++ticks%4==0){
string scanMarker=Path.Combine(App.Folder,"aggiornamento-in-corso.tmp");
bool restartPending=File.Exists(scanMarker)&&DateTime.UtcNow-File.GetLastWriteTimeUtc(scanMarker)<TimeSpan.FromMinutes(2);
bool mailReady=mailGuard.Drain(restartPending);
if(restartPending&&cancel==null&&mailReady&&(!Visible||page=="Panoramica"||page=="Scansioni"||page=="Attività"||page=="Protezione email"||page=="Anti-rootkit")){
RestartSessions.Remember(Visible||updateFromWindow);
exiting=true;Close();return;}
RefreshHome();}
if(cancel!=null&&status!=""&&feedback!=null)feedback.Text=status;
RefreshScanProgress();
if(mailStatus!=null&&!mailStatus.IsDisposed)mailStatus.Text=mailGuard.Status;
if(updating){string result=App.Read(Path.Combine(App.Data,"aggiornamento.txt"),"").Trim();
if(result=="OK"||result=="ERRORE"){updating=false;SetNote(result=="OK"?"Controllo aggiornamenti completato.":"Aggiornamento da verificare.");
SetReport(App.Read(Path.Combine(App.Data,"ultimo-aggiornamento.txt"),""));}}}
catch(Exception caught){SetNote(caught.Message);}}

void RefreshHome(){var heartbeat=App.Load(Path.Combine(App.Data,"monitor-heartbeat-BASE.json"));bool monitorActive=false,paused=App.Paused();DateTimeOffset at;int watchers;
if(!paused&&App.Str(heartbeat,"version")==typeof(Dashboard).Assembly.GetName().Version.ToString(3)&&
DateTimeOffset.TryParse(App.Str(heartbeat,"utc"),out at)&&DateTimeOffset.UtcNow-at<TimeSpan.FromSeconds(30)&&
int.TryParse(App.Str(heartbeat,"watchers"),out watchers)&&watchers>0)
try{using(var service=new System.ServiceProcess.ServiceController(Provision.Name))monitorActive=service.Status==System.ServiceProcess.ServiceControllerStatus.Running;}catch{}
canvas.Active=monitorActive;canvas.State=paused?"Monitor in pausa":"Monitor inattivo";
canvas.Definitions=Engine.Ready?"●  Firme ufficiali ClamAV":"○  Firme da scaricare";
canvas.Licensed=license.Active||LicenseAccess.PaidAllowed||TrialAccess.Allowed;
canvas.LicenseText=license.Active?"Licenza attiva fino al "+App.Date(App.Str(license.Values,"expires")):
LicenseAccess.PaidAllowed?"Licenza annuale attiva su questo computer":TrialAccess.Message;
if(!canvas.Licensed)canvas.State="Attiva la prova o la licenza";
var scan=App.Load(last);canvas.Report=scan.Count==0?"Nessuna scansione eseguita":App.Str(scan,"date")+"\n"+App.Str(scan,"kind")+"\n"+App.Str(scan,"summary");
if(scanProgress!=null&&cancel!=null){var progress=scanProgress.Read();canvas.Report=scanTitle+"\n"+progress.Head+"\nApri avanzamento";}
tray.Text=App.Name+" · "+(paused?"in pausa":monitorActive?"monitor attivo":"monitor inattivo");
canvas.Invalidate();
}

void Navigate(string key){switch(key){
case "minimize":case "close":Hide();break;
case "maximize":WindowState=WindowState==FormWindowState.Maximized?FormWindowState.Normal:FormWindowState.Maximized;break;
case "home":Open("Panoramica");break;case "scans":Open("Scansioni");break;
case "reportHit":if(scanProgress!=null&&cancel!=null)Open("Scansioni");else goto case "activity";break;
case "activity":Open("Attività");break;
case "licenseHit":case "license":Open("Licenza");break;case "check":case "status":Open("Protezione");break;
case "update":{bool idle=page=="Panoramica";Open("Aggiornamenti");if(idle)CheckUpdate();break;}
case "scan":Open("Scansioni");Scan(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Scansione rapida");break;}}

void ClearPage(){cards.Clear();buttonRows.Clear();scanPhase=scanDetail=null;scanBar=null;mailStatus=null;feedback=null;output=null;while(pages.Controls.Count>0){Control control=pages.Controls[0];pages.Controls.RemoveAt(0);control.Dispose();}}

void Open(string name){
if(name!="Panoramica"&&name!="Licenza"&&name!="Conferma licenza"&&name!="Attività"&&name!="Aggiornamenti"&&!license.Active
&&!LicenseAccess.PaidAllowed&&!TrialAccess.Allowed
&&App.Read(Path.Combine(App.Data,"compatibilita-licenze.txt"),"").Trim()!="legacy")name="Licenza";
page=name;canvas.Page=name;canvas.Invalidate();detail.Visible=name!="Panoramica";if(!detail.Visible){canvas.Focus();return;}
pages.SuspendLayout();
try{
ClearPage();var title=new Label{AutoSize=true,Text=name,Font=h1,ForeColor=Ink.Navy,Margin=new Padding(0,0,0,4)};pages.Controls.Add(title);
var rule=new Panel{Height=3,Width=54,BackColor=Ink.Gold,Margin=new Padding(2,0,0,12)};
pages.Controls.Add(rule);titleRule=rule;
if(scanProgress!=null&&(cancel!=null||name=="Scansioni"||name=="Controllo posta"))ScanProgressCard();
if(name=="Protezione email")MailGuardPage();
else if(name=="Anti-rootkit")RootkitPage();
else if(name=="Scansioni")Scans();else if(name=="Protezione")Protection();
else if(name=="Attività")ActivityPage();else if(name=="Licenza")LicensePage();
else if(name=="Aggiornamenti")Updates();else if(name=="Conferma licenza")ReceiptPage();
else if(name=="Controllo posta")MailCheckPage();
Card state=PanelCard("Stato operazione");
feedback=LabelIn(state,note=="" ? "Pronto." : note);
if(name!="Licenza"&&name!="Conferma licenza"){InputFrame outputFrame=new InputFrame("Rapporto operazione",normal,true);
output=outputFrame.Editor;
output.Text=report;
outputFrame.Visible=report!="";
state.Controls.Add(outputFrame);}
if(cancel!=null&&scanProgress==null)Btn(Row(state),"Annulla operazione",delegate{if(cancel!=null)cancel.Cancel();});
WidthCards();pages.AutoScrollPosition=Point.Empty;}finally{pages.ResumeLayout(true);}}

Card PanelCard(string title){
var card=new Card();cards.Add(card);pages.Controls.Add(card);
card.Controls.Add(new Label{AutoSize=true,Text=title,Font=heading,ForeColor=Ink.Navy,Margin=new Padding(0,0,0,4)});
return card;}
Label LabelIn(Card card,string text){var label=new Label{AutoSize=true,Text=text,Font=normal,ForeColor=Ink.Text,Margin=new Padding(0,2,0,4)};card.Controls.Add(label);return label;}
FlowLayoutPanel Row(Card card){var panel=new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,WrapContents=true,BackColor=Ink.Paper,Margin=Padding.Empty};buttonRows.Add(panel);card.Controls.Add(panel);return panel;}
void Btn(FlowLayoutPanel row,string text,Action act,bool main=false){row.Controls.Add(new ActionButton(text,delegate{try{act();}catch(Exception caught){SetNote(caught.Message);}},main));}
TextBox Field(Card card,string label,string value){var caption=LabelIn(card,label);caption.Font=small;caption.ForeColor=Ink.Navy;caption.Margin=new Padding(1,4,0,3);
var frame=new InputFrame(label,normal,false);frame.Editor.Text=value;card.Controls.Add(frame);return frame.Editor;}

void SetNote(string s){note=s;if(feedback!=null&&!feedback.IsDisposed)feedback.Text=s;}
void SetReport(string s){report=s??"";if(output!=null&&!output.IsDisposed){output.Parent.Visible=report!="";output.Text=report;}}

async void Work(string title,Func<CancellationToken,string> action,Action<string> done=null,ScanProgress progress=null){
if(cancel!=null){SetNote("È già in corso "+jobTitle+".");return;}
var token=new CancellationTokenSource();cancel=token;jobTitle=title;scanTitle=title;scanFailure="";scanProgress=progress;
if(progress!=null)SetReport("");
status=title+"…";SetNote(status);Open(page);
try{string result=await Task.Run(delegate{return action(token.Token);});
if(token.IsCancellationRequested)throw new OperationCanceledException();
SetReport(result);SetNote(title+" · completata");if(done!=null)done(result);
if(progress!=null)progress.End(null);
string completed=progress==null?"completata":progress.Read().Head;if(progress!=null)SetNote(title+" · "+completed);App.Log(history,title+" · "+completed);}
catch(OperationCanceledException){if(progress!=null)progress.End("Annullata");SetNote(title+" · annullata");}
catch(OutlookInboxUnavailableException caught){
scanFailure=caught.Message;if(progress!=null)progress.End("Casella non collegata");
SetNote(caught.Message);
SetReport(caught.Message);App.Log(history,title+" · casella non collegata");}
catch(Exception caught){scanFailure=caught.Message;if(progress!=null)progress.End("Interrotta per errore");SetNote(caught.Message);SetReport(caught.Message);App.Log(history,title+" · "+caught.Message);}
finally{cancel=null;jobTitle="";status="";token.Dispose();activeMedia=null;if(!IsDisposed&&page!="Panoramica")Open(page);}
}
void ScanProgressCard(){var card=PanelCard(scanTitle);scanPhase=LabelIn(card,"");scanPhase.ForeColor=Ink.Navy;scanPhase.Font=heading;
if(scanFailure.Length>0)LabelIn(card,scanFailure).UseMnemonic=false;
scanBar=new ScanBar();card.Controls.Add(scanBar);scanDetail=LabelIn(card,"");
if(cancel!=null)Btn(Row(card),"Annulla scansione",delegate{if(cancel!=null)cancel.Cancel();});RefreshScanProgress();}
void RefreshScanProgress(){if(scanBar==null||scanProgress==null||page=="Panoramica")return;
var view=scanProgress.Read();scanPhase.Text=view.Head;scanDetail.Text=view.Info;scanBar.ShowProgress(view);}
void ScanWork(string title,Func<CancellationToken,ScanProgress,string> action,Action<string> done=null){
var progress=new ScanProgress();Work(title,delegate(CancellationToken token){return action(token,progress);},done,progress);}
void Pick(Action<string> run){using(FolderBrowserDialog dialog=new FolderBrowserDialog{ShowNewFolderButton=false,Description="Scegli la cartella da analizzare"})if(dialog.ShowDialog(this)==DialogResult.OK)run(dialog.SelectedPath);}
void Scan(string p,string label){if(App.Paused()){SetNote("Monitor in pausa. Scegli Protezione e premi Riattiva adesso.");return;}
Scan(label,delegate(CancellationToken t,ScanProgress progress){return Scanning.Manual(p,delegate{return t.IsCancellationRequested;},progress,null,false);});}

void Scan(string label,Func<CancellationToken,ScanProgress,string> action,Action<string> completed=null,bool targeted=false){
ScanWork(label,action,delegate(string r){
string outcome=r.Contains(" FOUND")||Regex.IsMatch(r,"Indicatori: [1-9]")?"Riscontri da verificare":
r.Contains("Nessun file selezionato")?"Nessun file selezionato":
r.Contains("incompleta")||r.Contains("da scaricare")||r.Contains("parziale")||r.Contains("Copertura da verificare")||
Regex.IsMatch(r,"Accessi non riusciti: [1-9]")?"Verificare il rapporto":
targeted?"Nessun rilevamento nei file controllati":"Scansione completata";
App.Save(last,App.Json().Serialize(new{date=DateTime.Now.ToString("dd/MM/yyyy HH:mm"),kind=label,summary=outcome,report=r}));
if(completed!=null)completed(outcome);});}

void MailGuardPage(){var card=PanelCard("Email e download");
mailStatus=LabelIn(card,mailGuard.Status);
LabelIn(card,"Con l’estensione attiva, RenveRio controlla i link aperti nella webmail. Controlla i file salvati in Download e la posta disponibile localmente in Outlook classico e Thunderbird.");
var actions=Row(card);Btn(actions,"Ultimo controllo",delegate{SetReport(App.Read(MailGuard.ResultPath,"Nessun controllo registrato."));});
Btn(actions,"Ultimo avviso",delegate{SetReport(App.Read(Path.Combine(App.Profile,"ultimo-avviso-email.txt"),"Nessun avviso registrato."));});
Btn(actions,"Controllo posta",delegate{Open("Controllo posta");},true);
Btn(actions,"Registro email e download",delegate{SetReport(string.Join(Environment.NewLine,App.Tail(MailGuard.LogPath,60)));});}
void MailCheckPage(){var card=PanelCard("Controllo manuale della posta");
LabelIn(card,"Analizza con le firme ClamAV la Posta in arrivo di Outlook classico, i messaggi o gli allegati salvati, oppure una cartella di posta (.eml, .mbox).");
var actions=Row(card);
Btn(actions,"Posta Outlook",delegate{ScanWork("Posta Outlook",MailScan.Outlook);},true);
Btn(actions,"Scegli messaggi",delegate{using(OpenFileDialog dialog=new OpenFileDialog{Multiselect=true,Title="Scegli messaggi o allegati salvati"})
if(dialog.ShowDialog(this)==DialogResult.OK){string[] files=dialog.FileNames;ScanWork("Scegli messaggi",delegate(CancellationToken t,ScanProgress p){return MailScan.Files(files,t,p,"Messaggi scelti");});}});
Btn(actions,"Cartella di posta",delegate{Pick(delegate(string folder){ScanWork("Cartella di posta",delegate(CancellationToken t,ScanProgress p){return MailScan.Folder(folder,t,p);});});});}
void RootkitPage(){var card=PanelCard("Anti-rootkit RenveRio");
LabelIn(card,"Controlla i driver registrati e i file in System32\\drivers e DriverStore con le impronte SHA-256 dei driver malevoli censiti da LOLDrivers.");
LabelIn(card,"Catalogo attivo: "+RootkitCatalog.Load().Count+" firme. Ricerca degli aggiornamenti ogni 6 ore.");
var actions=Row(card);
Btn(actions,"Analizza driver",delegate{ScanWork("Anti-rootkit RenveRio",delegate(CancellationToken t,ScanProgress p){return RootkitCatalog.Scan(t,p);});},true);
Btn(actions,"Aggiorna firme",delegate{Open("Aggiornamenti");CheckUpdate();});}
void Scans(){
FullMediaCard();
var now=PanelCard("Scansione del computer");
var actions=Row(now);
Btn(actions,"Scansione rapida",delegate{Scan(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Scansione rapida");},true);
Btn(actions,"Scegli cartella",delegate{Pick(delegate(string p){Scan(p,"Scansione cartella");});});

var automatic=Row(PanelCard("Controlli automatici"));
Btn(automatic,"Email e download",delegate{Open("Protezione email");});
Btn(automatic,"Anti-rootkit",delegate{Open("Anti-rootkit");});

var protection=PanelCard("Protezione");var act=Row(protection);Btn(act,"Sospendi o riattiva",delegate{Open("Protezione");});
}
void Protection(){
WebControls();
var p=PanelCard("Monitor e scansioni");string val=App.Read(Path.Combine(App.Data,"pausa.txt"),"").Trim();DateTimeOffset until;
LabelIn(p,App.Paused()?(val=="manual"?"In pausa fino a riattivazione manuale.":val.StartsWith("boot:")?"In pausa fino al riavvio di Windows.":DateTimeOffset.TryParse(val,out until)?"In pausa fino al "+until.ToLocalTime().ToString("dd/MM/yyyy HH:mm"):"In pausa."):"Pausa disattivata.");
var row=Row(p);
var choice=new ComboBox{AccessibleName="Durata della pausa",DropDownStyle=ComboBoxStyle.DropDownList,FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=Ink.Navy,Width=200,Margin=new Padding(0,9,8,2)};
choice.Items.AddRange(new object[]{"15 minuti","30 minuti","1 ora","4 ore","24 ore","Fino al riavvio","Fino a revoca manuale","Minuti personalizzati"});choice.SelectedIndex=0;row.Controls.Add(choice);
var custom=new NumericUpDown{Minimum=1,Maximum=10080,Value=120,Width=74,Visible=false,Margin=new Padding(0,9,8,2)};row.Controls.Add(custom);
choice.SelectedIndexChanged+=delegate{custom.Visible=choice.SelectedIndex==7;};
Action<string> command=async delegate(string cmd){try{string response=await Task.Run(delegate{return App.Command(cmd,5000);});if(cmd.StartsWith("pause:")&&jobTitle.StartsWith("Scansione")&&cancel!=null)cancel.Cancel();SetNote(response);if(page=="Protezione")Open(page);RefreshHome();}catch(Exception caught){SetNote("Il servizio non ha confermato il comando. "+caught.Message);}};
var values=new[]{"15","30","60","240","1440","boot","manual"};
Btn(row,"Sospendi",delegate{command("pause:"+(choice.SelectedIndex==7?((int)custom.Value).ToString():values[choice.SelectedIndex]));});
Btn(row,"Riattiva adesso",delegate{command("resume");},true);
}
void ActivityPage(){var card=PanelCard("Registri del computer");var row=Row(card);
Btn(row,"Ultima scansione",delegate{var r=App.Load(last);SetReport(r.Count==0?"Nessuna scansione eseguita.":App.Str(r,"report"));},true);
Btn(row,"Rilevamenti",delegate{var candidates=App.Tail(alerts,100).Concat(App.Tail(Path.Combine(App.Profile,"rilevamenti-locali.log"),100)).OrderByDescending(x=>x);SetReport(candidates.Any()?string.Join("\r\n",candidates):"Nessun rilevamento registrato.");});
Btn(row,"Registro servizio",delegate{SetReport(string.Join("\r\n",App.Tail(Path.Combine(App.Data,"servizio.log"),65).Concat(App.Tail(history,35))));});}

async void CheckUpdate(){try{string response=await Task.Run(delegate{return App.Command("update",5000);});SetNote(response);updating=true;}catch(Exception caught){SetNote("Aggiornamento non avviato · "+caught.Message);}}

async void CheckProgramNow(){
if(cancel!=null){SetNote("Attendi la fine dell’operazione in corso.");return;}
try{
SetNote("Verifica della versione pubblicata…");
Version latest=await Task.Run(delegate{return Provision.PublishedVersion();});
if(latest<=typeof(Dashboard).Assembly.GetName().Version){SetNote("Il programma è già aggiornato.");return;}
if(cancel!=null){SetNote("Aggiornamento rinviato fino al termine dell’operazione.");return;}
var info=new ProcessStartInfo(App.Exe,"--program-update"){UseShellExecute=true,Verb="runas"};
using(Process.Start(info)){}
updateFromWindow=Visible;
SetNote("Aggiornamento avviato. La dashboard si riduce nell’area di notifica.");
Hide();
}catch(Exception caught){SetNote("Aggiornamento programma · "+caught.Message);}
}
void Updates(){var card=PanelCard("Motore e firme ClamAV");LabelIn(card,Engine.State);LabelIn(card,"Il servizio controlla le firme all’avvio e ogni 6 ore.");
var actions=Row(card);Btn(actions,"Controlla adesso",CheckUpdate,true);
if(App.Str(license.Values,"update_server")!="")Btn(actions,"Firme aggiuntive",delegate{Work("Firme aggiuntive",delegate{return license.Extra();},null);});
LabelIn(card,"Firme euristiche dei driver: "+RootkitCatalog.Load().Count+" impronte LOLDrivers.");
var programCard=PanelCard("Aggiornamenti del programma");
var channel=App.Load(Path.Combine(App.Folder,"canale-programma.json"));
LabelIn(programCard,"Versione installata "+typeof(Dashboard).Assembly.GetName().Version.ToString(3)+" · "+
(channel.Count==0?"canale pubblico RenveRio":"canale personalizzato"));
LabelIn(programCard,App.Read(ReleaseChannel.StatusFile,"Controllo automatico all’avvio del PC e ogni 6 ore."));
if(channel.Count==0){
var programActions=Row(programCard);
Btn(programActions,"Verifica versione",delegate{Work("Versione del programma",delegate{
ReleaseChannel stable=ReleaseChannel.Latest();
return stable.IsNewer?"Disponibile "+stable.Version+". Scegli Aggiorna ora.":"È installata la versione più recente.";});},true);
Btn(programActions,"Aggiorna ora",CheckProgramNow);
return;}
var location=Field(programCard,"URL HTTPS del setup firmato",App.Str(channel,"url"));
var fingerprint=Field(programCard,"Impronta SHA-256 del certificato RenveRio",App.Str(channel,"cert_sha256"));
Btn(Row(programCard),"Salva canale",async delegate{try{
string address=Convert.ToBase64String(App.Utf.GetBytes(location.Text.Trim()));
string value=Convert.ToBase64String(App.Utf.GetBytes(fingerprint.Text.Trim()));
var info=new ProcessStartInfo(App.Exe,"--channel "+App.Quote(address)+" "+App.Quote(value)){UseShellExecute=true,Verb="runas"};
using(Process p=Process.Start(info)){
await Task.Run(delegate{p.WaitForExit();});
SetNote(p.ExitCode==0?"Canale aggiornato.":App.Read(Path.Combine(App.Folder,"aggiornamento-programma.txt"),"Configurazione non completata."));}}
catch(Exception caught){SetNote(caught.Message);}});}
void LicensePage(){
if(cancel!=null&&(jobTitle=="Attivazione"||jobTitle=="Verifica licenza")){
LabelIn(PanelCard(App.Name+" · licenza annuale"),"Verifica con il server licenze in corso…");return;}
var card=PanelCard(App.Name+" · attivazione licenza");
LabelIn(card,license.Active?"Attiva fino al "+App.Date(App.Str(license.Values,"expires")):
"Inserisci il codice ricevuto da RenveRio. Il server è già configurato.");
server=Field(card,"Server di attivazione HTTPS · già configurato",App.Str(license.Values,"license_server"));
code=Field(card,"Codice di attivazione · 16 cifre","");
extra=Field(card,"Server firme aggiuntive · facoltativo",App.Str(license.Values,"update_server"));
var row=Row(card);
Btn(row,"Salva indirizzi",delegate{license.Addresses(server.Text,extra.Text);SetNote("Indirizzi salvati.");});
Btn(row,"Attiva licenza",delegate{LicenseAction(true);},true);Btn(row,"Verifica licenza",delegate{LicenseAction(false);});
Btn(row,"Apri conferma",delegate{receipt=license.Receipt(true);Open("Conferma licenza");});
if(!license.Active&&!LicenseAccess.PaidAllowed){
var trialCard=PanelCard("Prova gratuita di 15 giorni");
LabelIn(trialCard,TrialAccess.Message);
LabelIn(trialCard,"I 15 giorni decorrono dal primo avvio della prova su questo PC. La verifica della prova richiede Internet.");
var trialActions=Row(trialCard);
Btn(trialActions,"Avvia prova gratuita",delegate{Work("Prova gratuita",delegate{
return TrialAccess.Refresh(true);},delegate(string text){SetNote(text);Open("Licenza");});},true);
Btn(trialActions,"Verifica prova",delegate{Work("Verifica della prova",delegate{
return TrialAccess.Refresh(false);},delegate(string text){SetNote(text);Open("Licenza");});});
LabelIn(trialCard,"Puoi passare alla licenza annuale in qualsiasi momento inserendo il codice qui sopra. Non occorre reinstallare il programma.");}
}
void LicenseAction(bool activate){
if(cancel!=null){SetNote("Attendi il completamento dell’operazione.");return;}
string input=code.Text;
license.Addresses(server.Text,extra.Text);
Work(activate?"Attivazione":"Verifica licenza",delegate{return license.Call(activate,input);},delegate(string r){SetNote(r);if(activate&&license.Values.ContainsKey("license_confirmation")){receipt=license.Receipt(true);Open("Conferma licenza");}});
}

void ReceiptPage(){
var card=PanelCard("Conferma del cliente");
LabelIn(card,receipt);
var row=Row(card);
Btn(row,"Stampa conferma",delegate{using(PrintDocument document=new PrintDocument()){PrintDialog dialog=new PrintDialog{Document=document,UseEXDialog=true};using(dialog){document.DocumentName="Conferma licenza RenveRio";
document.PrintPage+=delegate(object s,PrintPageEventArgs argument){argument.Graphics.DrawString(receipt,heading,Brushes.MidnightBlue,argument.MarginBounds);};
if(dialog.ShowDialog(this)==DialogResult.OK)document.Print();}}},true);
Btn(row,"Salva pagina HTML",delegate{
using(SaveFileDialog dialog=new SaveFileDialog{FileName="Conferma-RenveRio-BASE.html",Filter="Pagina HTML|*.html"})
if(dialog.ShowDialog(this)==DialogResult.OK){
license.Receipt(true);string built=Path.Combine(App.Profile,"conferma-attivazione.html");
if(!string.Equals(built,dialog.FileName,StringComparison.OrdinalIgnoreCase))File.Copy(built,dialog.FileName,true);
SetNote("Pagina salvata.");}});
}

protected override void Dispose(bool disposing){
if(disposing){
if(deviceNotice!=null)deviceNotice.Dispose();
if(updateNotice!=null)updateNotice.Dispose();if(mailGuard!=null)mailGuard.Dispose();if(mailPopup!=null&&!mailPopup.IsDisposed)mailPopup.Dispose();if(timer!=null)timer.Dispose();if(tray!=null){tray.Visible=false;if(tray.ContextMenuStrip!=null)tray.ContextMenuStrip.Dispose();tray.Dispose();}
h1.Dispose();heading.Dispose();normal.Dispose();small.Dispose();}
base.Dispose(disposing);}

static List<DataDevice> ListPortable(){return PortableStorage.Snapshot();}

protected override void WndProc(ref Message message){
if(message.Msg==0x0219&&StorageVolumes.IsWindows){
int eventCode=message.WParam.ToInt32();
if(eventCode==0x8000||eventCode==0x8004||eventCode==7)nextDevices=DateTime.MinValue;
if(eventCode==0x8004)deviceChange++;
if(eventCode==0x8004&&message.LParam!=IntPtr.Zero&&System.Runtime.InteropServices.Marshal.ReadInt32(message.LParam)>=18&&
System.Runtime.InteropServices.Marshal.ReadInt32(message.LParam,4)==2&&volumes!=null)
volumes.Unplug(System.Runtime.InteropServices.Marshal.ReadInt32(message.LParam,12));}
base.WndProc(ref message);}

async void RefreshDeviceList(bool phones){
if((phones?listingPortable:listingVolumes))return;
if(phones)listingPortable=true;else listingVolumes=true;
int observed=deviceChange;
try{List<DataDevice> found=await Task.Run(delegate{return phones?ListPortable():StorageVolumes.Snapshot();});
if(observed!=deviceChange){nextDevices=DateTime.MinValue;return;}
if(!IsDisposed&&!exiting){if(!phones)StorageVolumes.ObserveForMonitor(found);(phones?portable:volumes).Update(found);}}
catch(Exception){}finally{if(phones)listingPortable=false;else listingVolumes=false;}}

void NoticeTick(){
if(!startNotices||exiting||!StorageVolumes.IsWindows)return;
DateTime now=DateTime.UtcNow;
if(now>=nextRelease&&!checkingRelease)CheckReleaseOnStartup();
if(now>=nextDevices){nextDevices=now.AddSeconds(5);RefreshDeviceList(false);RefreshDeviceList(true);}
HandleDeviceNotices();
}

void HandleDeviceNotices(){
if(offered!=null&&offered.Removed&&deviceNotice!=null)deviceNotice.Close();
if(activeMedia!=null&&activeMedia.Removed&&cancel!=null)cancel.Cancel();
if(cancel!=null||deviceNotice!=null||App.Paused())return;
while(quickResults.Count>0){var result=quickResults.Dequeue();var target=result.Key;
if(!target.Removed&&!target.DeepRequested){
string summary=result.Value+".";
OfferMedia(target,"Esito della scansione rapida",summary+" Vuoi eseguire la scansione approfondita?","Avvia approfondita","Chiudi",false);return;}}
while(accepted.Count>0){var next=accepted.Dequeue();if(!next.Key.Removed){ScanDevice(next.Key,next.Value);return;}}
var candidate=volumes.Next()??portable.Next();
if(candidate!=null)OfferMedia(candidate,"Periferica dati collegata","Vuoi eseguire la scansione rapida dei file prioritari?","Sì, scansione rapida","No",true);
}

void OfferMedia(DataDevice target,string caption,string prompt,string accept,string decline,bool quick){
offered=target;
deviceNotice=new ChoiceNotice(caption,target.Label+"\r\n"+prompt,accept,decline,false,delegate{ScanDevice(target,quick);});
deviceNotice.FormClosed+=delegate{offered=null;deviceNotice=null;};
deviceNotice.Show();
}

void FullMediaCard(){
var card=PanelCard("Periferiche collegate");var row=Row(card);var menu=new ContextMenuStrip();
row.Disposed+=delegate{menu.Dispose();};
menu.Opening+=delegate(object sender,System.ComponentModel.CancelEventArgs argument){
foreach(ToolStripItem old in menu.Items.Cast<ToolStripItem>().ToArray())old.Dispose();
menu.Items.Clear();
foreach(var device in volumes.Available.Concat(portable.Available).OrderBy(d=>d.Label)){var item=device;
menu.Items.Add(device.Label,null,delegate{BeginInvoke((Action)delegate{ScanDevice(item,false);});});}
if(menu.Items.Count==0)menu.Items.Add("Nessuna periferica collegata").Enabled=false;
argument.Cancel=false;};
row.ContextMenuStrip=menu;
Btn(row,"Scansione approfondita…",delegate{menu.Show(row,new Point(0,row.Height));});}

void ScanDevice(DataDevice target,bool quick){
if(target.Removed){SetNote("La periferica è stata scollegata.");return;}
target.PromptHandled=true;if(!quick)target.DeepRequested=true;
if(offered==target&&deviceNotice!=null)deviceNotice.Close();
if(cancel!=null||App.Paused()){if(!accepted.Any(r=>r.Key==target&&r.Value==quick))accepted.Enqueue(new KeyValuePair<DataDevice,bool>(target,quick));
SetNote("Scansione in attesa che la protezione sia disponibile.");return;}
ShowApp();Open("Scansioni");activeMedia=target;string suffix=quick?"rapida":"approfondita";
Scan("Scansione "+suffix+" periferica · "+target.Label,delegate(CancellationToken token,ScanProgress progress){
Func<bool> stopped=delegate{return token.IsCancellationRequested||target.Removed;};
return target.Portable?PortableStorage.Scan(target,stopped,progress,quick):Scanning.MountedVolume(target,token,progress,quick);
},delegate(string summary){
if(quick&&!target.Removed&&!target.DeepRequested){quickResults.Enqueue(new KeyValuePair<DataDevice,string>(target,summary));BeginInvoke((Action)HandleDeviceNotices);}},quick);
}

async void CheckReleaseOnStartup(){
checkingRelease=true;nextRelease=DateTime.UtcNow.AddHours(6);
try{Version latest=await Task.Run(delegate{return Provision.PublishedVersion();});
if(IsDisposed||exiting||latest<=typeof(Dashboard).Assembly.GetName().Version||announcedVersion==latest.ToString())return;
announcedVersion=latest.ToString();
if(updateNotice!=null)updateNotice.Close();
updateNotice=new ChoiceNotice("È disponibile la versione "+latest.ToString(3),
App.Name+" "+typeof(Dashboard).Assembly.GetName().Version.ToString(3)+" è installato. Puoi aggiornare ora o attendere l’aggiornamento automatico.",
"Aggiorna ora","Più tardi",true,delegate{ShowApp();Open("Aggiornamenti");CheckProgramNow();});
updateNotice.FormClosed+=delegate{updateNotice=null;};
updateNotice.Show();}
catch(Exception){nextRelease=DateTime.UtcNow.AddMinutes(15);}
finally{checkingRelease=false;}
}
static string WebModule(){
var assembly=typeof(Dashboard).Assembly;
string folder=Path.Combine(App.Profile,"ProtezioneWeb",assembly.GetName().Version.ToString());
Directory.CreateDirectory(folder);
using(var stream=assembly.GetManifestResourceStream("RenveRio.Web.zip"))
using(var archive=new System.IO.Compression.ZipArchive(stream,System.IO.Compression.ZipArchiveMode.Read))
foreach(var entry in archive.Entries){
if(entry.Name!=entry.FullName||entry.Name.Length==0)throw new InvalidDataException();
using(var reader=new StreamReader(entry.Open(),App.Utf))App.Save(Path.Combine(folder,entry.Name),reader.ReadToEnd());}
return folder;}
void WebControls(){var card=PanelCard("Protezione web");
LabelIn(card,"Con l’estensione RenveRio attiva, il filtro controlla i link aperti nel browser e nella webmail di qualsiasi provider. Avvisa quando trova indicatori di phishing.");
var row=Row(card);
Btn(row,"Verifica indirizzo",delegate{Process.Start(new ProcessStartInfo(Path.Combine(WebModule(),"check.html")){UseShellExecute=true});},true);
Btn(row,"Apri estensione di collaudo",delegate{Process.Start(new ProcessStartInfo(WebModule()){UseShellExecute=true});});}
}
