/*
 * Carries out power requests from the home server on this PC. PowerApi.Post sends JSON to the
 * agent endpoints with a bearer token and a time limit for each call. Consume checks an offer,
 * asks the start endpoint for a permit, and runs shutdown.exe through the caller's execute
 * delegate only when the permit matches the action and is still fresh. It then reports the outcome
 * to the result endpoint. Local holds the shared paths, the JSON serializer with its 8192 length
 * limit, atomic file replacement and the per-user DPAPI helpers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
[assembly:InternalsVisibleTo("FamilyCloudPc.Tests")]
namespace FamilyCloudPc {
 internal static class Program{
  [STAThread]
  static void Main(string[] args){
   string name;
   // Mono has no SIDs, so there the user's name stands in for the SID.
   try{name=Local.Instance;}catch(NotImplementedException){name=@"Global\FamilyCloud.Pc."+Environment.UserName;}
   bool created;
   using(var mutex=new Mutex(true,name,out created)){
    if(!created)return;
    Application.EnableVisualStyles();
    Application.Run(new AgentForm(args.Contains("/background")));
   }
  }
 }
 internal static class Local {
  internal static readonly string Home=Environment.GetEnvironmentVariable("FAMILYCLOUD_HOME")??"https://storage-box.example";
  internal const string Version="1.1.0";
  /// <summary>
  /// The current user's SID is part of the name, so each Windows user gets a separate global name.
  /// </summary>
  internal static string Instance{get{return @"Global\FamilyCloud.Pc."+WindowsIdentity.GetCurrent().User.Value;}}
  internal static readonly string Folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FamilyCloud","PC");
  internal static readonly string Credential=Path.Combine(Folder,"connection.dat");
  internal static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=8192};
  /// <summary>
  /// Bytes go to a uniquely named temp file beside the target, which is then swapped in, so the
  /// target is never left half written; the finally removes the temp file only if the replace or
  /// move did not consume it.
  /// </summary>
  internal static void Replace(string path,byte[] bytes){Directory.CreateDirectory(Path.GetDirectoryName(path));string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{File.WriteAllBytes(temp,bytes);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}}
  internal static byte[] Protect(string text){return ProtectedData.Protect(Encoding.UTF8.GetBytes(text),null,DataProtectionScope.CurrentUser);}
  internal static string Unprotect(byte[] bytes){return Encoding.UTF8.GetString(ProtectedData.Unprotect(bytes,null,DataProtectionScope.CurrentUser));}
 }
 internal sealed class HttpError:Exception{internal readonly int Status;internal HttpError(int status){Status=status;}}
 internal sealed class Pairing{
  public string token{get;set;}public string name{get;set;}
  /// <summary>
  /// The token must be fcpc_ followed by exactly 43 letters, digits, underscores or hyphens, and
  /// the name must be non-blank and at most 128 characters.
  /// </summary>
  internal bool Valid(){return token!=null&&Regex.IsMatch(token,@"\Afcpc_[a-zA-Z0-9_-]{43}\z")&&!string.IsNullOrWhiteSpace(name)&&name.Length<=128;}
 }
 internal sealed class Offer{public string id{get;set;}public string session{get;set;}public string action{get;set;}}
 internal sealed class Permit{public int remaining_ms{get;set;}public string action{get;set;}}
 internal sealed class PowerApi:IDisposable{
  readonly HttpClient client;
  /// <summary>
  /// The client timeout is infinite because each Post sets its own limit through a linked
  /// cancellation source, and response bodies over 8192 bytes fail.
  /// </summary>
  internal PowerApi(HttpMessageHandler handler=null){ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;client=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false,UseDefaultCredentials=false}){MaxResponseContentBufferSize=8192,Timeout=Timeout.InfiniteTimeSpan};}
  /// <summary>
  /// Returns null on 204, deserializes the body on 200 and throws HttpError carrying the status
  /// otherwise; either the seconds limit or the caller's token cancels the call.
  /// </summary>
  internal async Task<T> Post<T>(string endpoint,string token,object body,int seconds,CancellationToken stop)where T:class{
   using(var cancel=CancellationTokenSource.CreateLinkedTokenSource(stop)){
   using(var request=new HttpRequestMessage(HttpMethod.Post,Local.Home+"/wol/agent/"+endpoint)){
    cancel.CancelAfter(TimeSpan.FromSeconds(seconds));
    if(token!=null)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
    if(endpoint=="poll")request.Headers.Add("X-FamilyCloud-Restart","1");
    // A null body is sent as an empty string, not as JSON null.
    request.Content=new StringContent(body==null?"":Local.Json.Serialize(body),Encoding.UTF8,"application/json");
    using(var response=await client.SendAsync(request,cancel.Token).ConfigureAwait(false)){
     int code=(int)response.StatusCode;
     if(code==204)return null;
     if(code!=200)throw new HttpError(code);
     return Local.Json.Deserialize<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
    }
   }}
  }
  internal async Task Consume(Offer offer,string token,Func<ProcessStartInfo,bool?>execute,CancellationToken stop){
   // Offers with a missing or malformed id or session are dropped without any report.
   if(offer==null||!Identifier(offer.id)||!Identifier(offer.session))return;
   string arguments;
   switch(offer.action){
    case"shutdown":arguments="/s /t 0";break;
    case"restart":arguments="/r /t 0";break;
    default:return; // Unknown future actions are never guessed or sent to Windows.
   }
   string prefix="requests/"+offer.id;
   // Timing starts before the permit request, so the round trip counts against the permit's
   // remaining time.
   var elapsed=Stopwatch.StartNew();
   Permit permit=await Post<Permit>(prefix+"/start",token,new{session=offer.session},2,stop);
   var start=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"shutdown.exe"),arguments){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=Environment.SystemDirectory};
   // Starting at false means a failed permit check still reports false; for example, with 300 ms
   // elapsed, a remaining_ms of 1500 passes because 400 is under 1500, while 6000 fails the 5000
   // cap, and a null permit action is accepted only for shutdown.
   bool? success=false;
   // The PC must never transmit a power action started from a forged, expired or older-action permit.
   if(!stop.IsCancellationRequested&&permit!=null&&(permit.action==offer.action||offer.action=="shutdown"&&permit.action==null)&&permit.remaining_ms<=5000&&elapsed.ElapsedMilliseconds+100<permit.remaining_ms)
    try{
     success=execute(start);
    }catch(System.ComponentModel.Win32Exception){success=false;}catch(InvalidOperationException){success=false;}
   // Nothing is reported when execute returned null or stop was cancelled.
   if(success!=null&&!stop.IsCancellationRequested)await Post<object>(prefix+"/result",token,new{success=success.Value},3,stop);
  }
  /// <summary>
  /// Exactly 32 lowercase hexadecimal characters.
  /// </summary>
  static bool Identifier(string value){return value!=null&&Regex.IsMatch(value,@"\A[a-f0-9]{32}\z");}
  public void Dispose(){client.Dispose();}
 }}
