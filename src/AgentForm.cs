/*
 * Pairs this computer with a server by sending a typed one-time code and its wired MAC addresses,
 * stores the returned pairing encrypted on disk, and then polls the server in a loop for shutdown
 * offers. The form and the tray icon share one saved pairing, one cancellation source and one
 * polling task. Polling starts after a successful load or pairing, and it must be cancelled and
 * awaited before unlinking.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FamilyCloudPc {
internal sealed class AgentForm: Form {
readonly TextBox code=new TextBox{MaxLength=18,Width=240,CharacterCasing=CharacterCasing.Upper};
readonly Button pair=new Button{Text="PC 연결",AutoSize=true},unlink=new Button{Text="연결 해제",AutoSize=true};
readonly Label status=new Label{AutoSize=true,MaximumSize=new Size(410,0)};
readonly NotifyIcon tray;
readonly PowerApi api=new PowerApi();
Pairing saved;
CancellationTokenSource stop;
Task pollTask;
bool quit;

internal AgentForm(bool background){
 Text="FamilyCloud PC";Font=SystemFonts.MessageBoxFont;
 AutoScaleMode=AutoScaleMode.Dpi;AutoSize=true;AutoSizeMode=AutoSizeMode.GrowAndShrink;
 StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;
 FlowLayoutPanel panel=new FlowLayoutPanel{AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(16),Dock=DockStyle.Fill,MinimumSize=new Size(440,0)};
 Label label=new Label{Text="FamilyCloud 웹 → 내 PC → 연결 → 코드 발급",AutoSize=true};
 code.AccessibleName="FamilyCloud 일회용 연결 코드";
 FlowLayoutPanel buttons=new FlowLayoutPanel{AutoSize=true,WrapContents=false};buttons.Controls.AddRange(new Control[]{pair,unlink});
 panel.Controls.AddRange(new Control[]{label,code,buttons,status});Controls.Add(panel);AcceptButton=pair;
 tray=new NotifyIcon{Icon=SystemIcons.Application,Text="FamilyCloud PC",Visible=true};
 ContextMenuStrip menu=new ContextMenuStrip();
 menu.Items.Add("열기",null,delegate{Show();Activate();});
 menu.Items.Add("프로그램 종료",null,delegate{quit=true;Close();});
 tray.ContextMenuStrip=menu;tray.DoubleClick+=delegate{Show();Activate();};
 Shown+=delegate{if(background)Hide();};
 FormClosing+=delegate(object sender,FormClosingEventArgs eventArgs){
   // When the user closes the window without the tray's exit item, the close is cancelled and the
   // window is hidden, so polling keeps running. Any other close stops polling and disposes the
   // tray icon and the api.
   if(eventArgs.CloseReason==CloseReason.UserClosing&&!quit){eventArgs.Cancel=true;Hide();return;}
   if(stop!=null)stop.Cancel();tray.Dispose();api.Dispose();
 };
 pair.Click+=async delegate{await Connect();};
 unlink.Click+=async delegate{await Disconnect();};
 Load+=delegate{LoadPairing();};
}

void LoadPairing(){
 // If reading, unprotecting or deserializing the file fails, or the pairing is invalid, the
 // computer starts unpaired instead of failing at startup.
 try{if(File.Exists(Local.Credential))saved=Local.Json.Deserialize<Pairing>(Local.Unprotect(File.ReadAllBytes(Local.Credential)));
 if(saved!=null&&!saved.Valid())saved=null;}
 catch(Exception){saved=null;}
 SetMode(false);
 status.Text=saved==null?"연결되지 않았습니다.":saved.name+" · NAS 연결 확인 중";
 if(saved!=null)BeginPolling();
}
/// <summary>
/// The code box and pair button work only while idle and unpaired, and unlinking works only while
/// idle and paired.
/// </summary>
void SetMode(bool busy){pair.Enabled=code.Enabled=!busy&&saved==null;unlink.Enabled=!busy&&saved!=null;}

/// <summary>
/// Keeps wired adapters whose address has six bytes, is unicast (the low bit of the first byte is
/// clear) and is not all zero. Each address becomes colon-separated hex, so bytes 00 1A 2B 3C 4D 5E
/// give "00:1A:2B:3C:4D:5E", with duplicates dropped and at most 32 kept.
/// </summary>
static string[] LocalMacs(){return NetworkInterface.GetAllNetworkInterfaces()
 .Where(delegate(NetworkInterface i){return i.NetworkInterfaceType==NetworkInterfaceType.Ethernet||i.NetworkInterfaceType==NetworkInterfaceType.GigabitEthernet||i.NetworkInterfaceType==NetworkInterfaceType.FastEthernetFx||i.NetworkInterfaceType==NetworkInterfaceType.FastEthernetT;})
 .Select(delegate(NetworkInterface i){return i.GetPhysicalAddress().GetAddressBytes();})
 .Where(delegate(byte[] a){return a.Length==6&&(a[0]&1)==0&&a.Any(delegate(byte b){return b!=0;});})
 .Select(delegate(byte[] a){return BitConverter.ToString(a).Replace('-',':');})
 .Distinct().Take(32).ToArray();}

async Task Connect(){
 string pairingCode=code.Text.Trim();
 if(!System.Text.RegularExpressions.Regex.IsMatch(pairingCode,@"\A(?:[2-9A-HJ-NP-Z]{4}-){2}[2-9A-HJ-NP-Z]{4}\z|\A[2-9A-HJ-NP-Z]{12}\z")){status.Text="웹에서 발급한 12자리 코드를 입력하세요.";return;}
 SetMode(true);
 try{
   string[] macs=LocalMacs();
   // This return still runs the finally block, which enables the controls again.
   if(macs.Length==0){status.Text="이 PC의 유선 랜카드를 확인해 주세요.";return;}
   var request=new{code=pairingCode,macs=macs};
   Pairing binding=await api.Post<Pairing>("pair",null,request,8,CancellationToken.None);
   if(binding==null||!binding.Valid())throw new InvalidOperationException();
   // The pairing is written before it becomes live. If the write throws, the generic message is
   // shown and the computer stays unpaired.
   Local.Replace(Local.Credential,Local.Protect(Local.Json.Serialize(binding)));
   saved=binding;code.Clear();status.Text=saved.name+" · NAS 연결 확인 중";
   BeginPolling();
 }catch(HttpError error){
   status.Text=error.Status==409?"등록한 PC와 이 PC의 유선 MAC 주소가 일치하지 않습니다.":
     error.Status==423?"FamilyCloud 계정이 잠겨 있습니다.":"코드를 확인하거나 웹에서 새 코드를 발급해 주세요.";
 }catch(Exception){status.Text="연결할 수 없습니다. 인터넷 연결을 확인해 주세요.";}
 finally{SetMode(false);}
}
void BeginPolling(){
 stop=new CancellationTokenSource();
 pollTask=Poll(saved,stop.Token);
}
async Task Poll(Pairing binding,CancellationToken stopToken){
 // After a successful poll the loop polls again at once. A 423 error waits ten seconds and other
 // failures wait three.
 while(!stopToken.IsCancellationRequested){
   int delay=0;
   try{
     var offer=await api.Post<Offer>("poll",binding.token,null,17,stopToken);
     status.Text=binding.name+" · NAS 연결됨";
     if(offer!=null)await api.Consume(offer,binding.token,StartShutdown,stopToken);
   }catch(HttpError error){
     // A 401 that arrives during cancellation is ignored, so stopping the loop for an unlink never
     // deletes the pairing here.
     if(error.Status==401&&!stopToken.IsCancellationRequested){Forget();status.Text="등록이 해제되었습니다. 새 연결 코드를 입력하세요.";return;}
     delay=error.Status==423?10:3;
     status.Text=error.Status==423?"계정 잠금 · 종료 불가":binding.name+" · NAS 연결 대기";
   }catch(Exception){
     if(stopToken.IsCancellationRequested)return;
     status.Text=binding.name+" · NAS 연결 대기";
     delay=3;
   }
   if(delay>0)try{await Task.Delay(TimeSpan.FromSeconds(delay),stopToken);}catch(OperationCanceledException){return;}
 }
}
/// <summary>
/// Returns false when no process starts, null when the process is still running after two seconds,
/// and otherwise whether it exited with code zero.
/// </summary>
static bool? StartShutdown(ProcessStartInfo info){
 using(Process p=Process.Start(info)){
   if(p==null)return false;
   if(!p.WaitForExit(2000))return null;return p.ExitCode==0;
 }
}
void Forget(){
 saved=null;
 try{File.Delete(Local.Credential);}catch(IOException){}catch(UnauthorizedAccessException){}
 SetMode(false);
}
async Task Disconnect(){
 if(MessageBox.Show(this,"이 PC의 종료 연결을 해제할까요?",Text,MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)return;
 Pairing binding=saved;
 if(binding==null)return;
 SetMode(true);
 // The poll loop must finish before unlinking, so it cannot change the status or forget the
 // pairing at the same time.
 stop.Cancel();
 await pollTask;
 try{await api.Post<object>("unlink",binding.token,null,5,CancellationToken.None);}
 catch(HttpError error){if(error.Status!=401){RestartAfterFailure();return;}}
 catch(Exception){RestartAfterFailure();return;}
 Forget();status.Text="연결을 해제했습니다.";
}
void RestartAfterFailure(){
 status.Text="서버에서 연결 해제를 확인하지 못했습니다. 웹에서도 연결을 해제할 수 있습니다.";
 SetMode(false);BeginPolling();
}
}}
