/*
 * Runs AgentForm end to end against the HomeServer program started as a child process. Each test
 * gets a fresh server, opens its forms on one shared UI thread, types commands into the server's
 * standard input, and waits on the lines it prints or on the form's status label. The form's
 * private fields and its static LocalMacs method are reached by reflection. Parallel runs are
 * turned off because every test shares the environment variables, the pairing file and the port
 * picked once at load. Dispose quits the open forms, closes the server's input so its read loop
 * ends, and deletes the credential.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
[assembly:CollectionBehavior(DisableTestParallelization=true)]

namespace System.Runtime.CompilerServices {
/// <summary>
/// Declared under the namespace the compiler looks in, so that Isolated.Set runs when the test
/// assembly loads.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
sealed class ModuleInitializerAttribute:Attribute{}
}
namespace FamilyCloudPc.Tests {
/// <summary>
/// Sets the environment when the tests load, before Local first reads it: the pairing in a
/// temporary folder, the home server stand-in on a free loopback port, and stubs/ first on PATH
/// for shutdown.exe. Mono sets up Local when it compiles the first method that names it, so no
/// test constructor names it.
/// </summary>
static class Isolated{
 /// <summary>
 /// Home has no trailing slash. Log is the file named by SHUTDOWN_LOG, which
 /// AQueuedShutdownRunsShutdownExe reads back.
 /// </summary>
 internal static string Home,Log;
 [System.Runtime.CompilerServices.ModuleInitializer]
 internal static void Set(){
  string folder=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N"))).FullName;
  var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();Home="http://127.0.0.1:"+((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
  Log=Path.Combine(folder,"shutdown.log");
  Environment.SetEnvironmentVariable("XDG_DATA_HOME",folder);Environment.SetEnvironmentVariable("FAMILYCLOUD_HOME",Home);Environment.SetEnvironmentVariable("SHUTDOWN_LOG",Log);
  // Goes five folders up from the test output folder and joins with ':', the Unix PATH separator.
  Environment.SetEnvironmentVariable("PATH",Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"../../../../../stubs"))+":"+Environment.GetEnvironmentVariable("PATH"));
 }
}
public class AgentFormTests:IDisposable{
 const string Other="00:11:22:33:44:55";
 /// <summary>
 /// Requires LocalMacs to return at least one address, because [0] throws on an empty array. Codes
 /// issued for Mac match this machine, while codes issued for Other fail the server's MAC check.
 /// </summary>
 static readonly string Mac=((string[])typeof(AgentForm).GetMethod("LocalMacs",BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,null))[0];
 readonly Process server;
 /// <summary>
 /// Filled from the output event on another thread and drained in order by Expect.
 /// </summary>
 readonly BlockingCollection<string> lines=new BlockingCollection<string>();
 readonly List<AgentForm> forms=new List<AgentForm>();

 public AgentFormTests(){
  // The trailing "/" is added because HttpListener prefixes must end with one.
  server=Process.Start(new ProcessStartInfo("mono",Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"HomeServer.exe")+" "+Isolated.Home+"/"){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true});
  server.OutputDataReceived+=delegate(object sender,DataReceivedEventArgs line){if(line.Data!=null)lines.Add(line.Data);};server.BeginOutputReadLine();
  // No test call is made until the listener has started.
  Expect("listening");
 }
 public void Dispose(){foreach(var form in forms.ToArray())Quit(form);server.StandardInput.Close();if(!server.WaitForExit(5000))server.Kill();if(File.Exists(Local.Credential))File.Delete(Local.Credential);}

 /// <summary>
 /// Each TryTake waits up to 20 seconds, so the throw comes after 20 seconds of silence. Lines that
 /// are skipped are gone, so later calls see only newer output.
 /// </summary>
 string Expect(string start){string line;while(lines.TryTake(out line,20000))if(line.StartsWith(start))return line;throw new Xunit.Sdk.XunitException("the stand-in printed no "+start);}
 void Say(string command){server.StandardInput.WriteLine(command);}
 /// <summary>
 /// From "code ABCD-EFGH-JKLM", Substring(5) leaves "ABCD-EFGH-JKLM". The name "pc" appears in
 /// later status and result lines.
 /// </summary>
 string Issue(string mac){Say("code "+mac+" pc");return Expect("code ").Substring(5);}

 static readonly Control ui=Ui();
 /// <summary>
 /// One thread runs the messages of every form, as Mono hands the awaits of all forms to the first
 /// thread that ran Windows Forms.
 /// </summary>
 static Control Ui(){
  Control control=null;var ready=new ManualResetEvent(false);
  var thread=new Thread(delegate(){control=new Control();control.CreateControl();ready.Set();Application.Run();});
  thread.SetApartmentState(ApartmentState.STA);thread.IsBackground=true;thread.Start();ready.WaitOne();return control;
 }
 /// <summary>
 /// The form is created and shown on the ui thread so that its handle belongs to that thread.
 /// </summary>
 AgentForm Open(){var form=(AgentForm)ui.Invoke((Func<AgentForm>)delegate{var shown=new AgentForm(false);shown.Show();return shown;});forms.Add(form);return form;}
 static T Field<T>(AgentForm form,string name){return (T)typeof(AgentForm).GetField(name,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(form);}
 static T On<T>(AgentForm form,Func<T> action){return (T)form.Invoke(action);}
 static string Status(AgentForm form){return On(form,delegate{return Field<Label>(form,"status").Text;});}
 static void Type(AgentForm form,string text){On(form,delegate{Field<TextBox>(form,"code").Text=text;Field<Button>(form,"pair").PerformClick();return 0;});}
 /// <summary>
 /// Polls every 100 ms and fails after 20 seconds, with the current text as the message.
 /// </summary>
 static void WaitFor(AgentForm form,string status){var watch=Stopwatch.StartNew();while(Status(form)!=status){Assert.True(watch.Elapsed.TotalSeconds<20,Status(form));Thread.Sleep(100);}}
 /// <summary>
 /// The form is removed first so that Dispose does not quit it a second time.
 /// </summary>
 void Quit(AgentForm form){forms.Remove(form);On(form,delegate{Field<NotifyIcon>(form,"tray").ContextMenuStrip.Items[1].PerformClick();return 0;});}
 AgentForm Paired(){var form=Open();Type(form,Issue(Mac));WaitFor(form,"pc · NAS 연결 확인 중");return form;}

 [Fact]
 public void PairingKeepsTheTokenEncryptedAndResumesPolling(){
  var form=Open();
  // An 8-character code gets its status at once, with no wait.
  Type(form,"ABCD-EFGH");
  Assert.Equal("웹에서 발급한 12자리 코드를 입력하세요.",Status(form));
  Type(form,Issue(Other));
  WaitFor(form,"등록한 PC와 이 PC의 유선 MAC 주소가 일치하지 않습니다.");
  Assert.False(File.Exists(Local.Credential));
  Type(form,Issue(Mac));
  WaitFor(form,"pc · NAS 연결 확인 중");
  // The stored bytes must not contain the token's "fcpc_" prefix in plain form.
  Assert.DoesNotContain("fcpc_",System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(Local.Credential)));
  Quit(form);
  // The new form picks up the stored pairing without any code being typed.
  var again=Open();
  Assert.Equal("pc · NAS 연결 확인 중",Status(again));
  // While locked, the server answers pair and poll with 423.
  Say("lock");
  WaitFor(again,"계정 잠금 · 종료 불가");
 }

 [Fact]
 public void AQueuedShutdownRunsShutdownExe(){
  Paired();
  Say("shutdown");
  Assert.Equal("result of shutdown on pc: success",Expect("result"));
  Assert.Contains("shutdown.exe /s /t 0",File.ReadAllText(Isolated.Log));
 }

 [Fact]
 public void AnUnlinkOnTheServerForgetsThePairing(){
  var form=Paired();
  Say("unlink");
  // The server clears every token, so the next poll gets 401.
  WaitFor(form,"등록이 해제되었습니다. 새 연결 코드를 입력하세요.");
  Assert.False(File.Exists(Local.Credential));
 }

 [Fact]
 public void UnlinkingRevokesTheToken(){
  var form=Paired();
  // BeginInvoke is used because the click opens a modal confirmation, which would block Invoke
  // until answered.
  form.BeginInvoke((Action)Field<Button>(form,"unlink").PerformClick);
  // The confirmation is answered yes, as a user would.
  var watch=Stopwatch.StartNew();
  // Retries until a form other than the agent form shows a "Yes" button.
  while(!On(form,delegate{foreach(Form box in Application.OpenForms)if(box!=form)foreach(Control control in box.Controls)if(control.Text=="Yes"){((Button)control).PerformClick();return true;}return false;}))
   Assert.True(watch.Elapsed.TotalSeconds<20);
  WaitFor(form,"연결을 해제했습니다.");
  // Confirms that the server itself accepted the revocation.
  Assert.Equal("POST /wol/agent/unlink 204",Expect("POST /wol/agent/unlink"));
  Assert.False(File.Exists(Local.Credential));
 }
}}
