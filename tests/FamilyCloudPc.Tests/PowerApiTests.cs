/*
 * Tests PowerApi through Recorder, an in-process HttpMessageHandler, so no network is used. The
 * tests cover how Post builds headers and bodies, maps status codes and gives up on time; how
 * Consume checks an offer and its start permit before handing a ProcessStartInfo to the execute
 * delegate; the limits in Pairing.Valid; and how Local replaces its protected file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace FamilyCloudPc.Tests {
/// <summary>
/// Records each request as its path and body, and answers through the given delegate; a null
/// answer never comes.
/// </summary>
sealed class Recorder:HttpMessageHandler{
 internal readonly List<string> Sent=new List<string>();internal HttpRequestMessage Last;
 readonly Func<string,HttpResponseMessage> answer;
 internal Recorder(Func<string,HttpResponseMessage> answer){this.answer=answer;}
 protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancel){
  Last=request;Sent.Add(request.RequestUri.AbsolutePath+" "+await request.Content.ReadAsStringAsync());
  var response=answer(request.RequestUri.AbsolutePath);
  // This wait ends only by throwing when cancel fires, so a null response is never returned.
  if(response==null)await Task.Delay(Timeout.Infinite,cancel);
  return response;
 }
}
public class PowerApiTests{
 /// <summary>
 /// The exact line Consume must send to start, with Id also used as the session.
 /// </summary>
 const string Id="0123456789abcdef0123456789abcdef",Start="/wol/agent/requests/"+Id+"/start {\"session\":\""+Id+"\"}";
 static HttpResponseMessage Answer(int status,string json){return new HttpResponseMessage((HttpStatusCode)status){Content=new StringContent(json)};}

 [Fact]
 public async Task PostSendsTokenAndBodyAndReadsTheStatus(){
  int status=204;
  var recorder=new Recorder(delegate(string path){return Answer(status,"{\"token\":\"t\",\"name\":\"n\"}");});
  using(var api=new PowerApi(recorder)){
   // A 204 gives null even though the answer carries a body.
   Assert.Null(await api.Post<Offer>("poll","tok",null,5,CancellationToken.None));
   Assert.Equal("Bearer tok",recorder.Last.Headers.Authorization.ToString());
   Assert.Equal(new[]{"1"},recorder.Last.Headers.GetValues("X-FamilyCloud-Restart"));
   await api.Post<object>("unlink","tok",null,5,CancellationToken.None);
   Assert.False(recorder.Last.Headers.Contains("X-FamilyCloud-Restart"));
   status=200;
   Assert.Equal("n",(await api.Post<Pairing>("pair",null,new{code="C"},5,CancellationToken.None)).name);
   Assert.Null(recorder.Last.Headers.Authorization);
   Assert.Equal(new[]{"/wol/agent/poll ","/wol/agent/unlink ","/wol/agent/pair {\"code\":\"C\"}"},recorder.Sent);
   status=409;
   // A status that is not a success comes back as an HttpError carrying the code.
   Assert.Equal(409,(await Assert.ThrowsAsync<HttpError>(delegate{return api.Post<Pairing>("pair",null,new{code="C"},5,CancellationToken.None);})).Status);
  }
 }

 [Fact]
 public async Task PostGivesUpAfterItsSeconds(){
  using(var api=new PowerApi(new Recorder(delegate(string path){return null;}))){
   var watch=Stopwatch.StartNew();
   await Assert.ThrowsAnyAsync<OperationCanceledException>(delegate{return api.Post<Offer>("poll","tok",null,1,CancellationToken.None);});
   // The timeout is 1 second; the range from 900 to 5000 ms allows for timer slack.
   Assert.InRange(watch.ElapsedMilliseconds,900,5000);
  }
 }

 static async Task<List<string>> Consume(string id,string session,string action,string permit,Func<ProcessStartInfo,bool?> execute){
  // Start answers with the permit and 200; every other path, result included, gets an empty 204.
  var recorder=new Recorder(delegate(string path){return path.EndsWith("/start")?Answer(200,permit):Answer(204,"");});
  using(var api=new PowerApi(recorder))await api.Consume(new Offer{id=id,session=session,action=action},"tok",execute,CancellationToken.None);
  return recorder.Sent;
 }

 /// <summary>
 /// An action in the permit must match the offer's action. A missing action is accepted for
 /// shutdown but not for restart. remaining_ms 3000 passes, while 6000 and 50 are refused. Even
 /// when a permit is refused, a result is still posted, with success false.
 /// </summary>
 [Theory]
 [InlineData("shutdown","{\"remaining_ms\":3000,\"action\":\"shutdown\"}","/s /t 0")]
 [InlineData("restart","{\"remaining_ms\":3000,\"action\":\"restart\"}","/r /t 0")]
 [InlineData("shutdown","{\"remaining_ms\":3000}","/s /t 0")]
 [InlineData("restart","{\"remaining_ms\":3000}",null)]
 [InlineData("shutdown","{\"remaining_ms\":3000,\"action\":\"restart\"}",null)]
 [InlineData("shutdown","{\"remaining_ms\":6000,\"action\":\"shutdown\"}",null)]
 [InlineData("shutdown","{\"remaining_ms\":50,\"action\":\"shutdown\"}",null)]
 public async Task ConsumeExecutesOnlyUnderAFreshMatchingPermit(string action,string permit,string arguments){
  var executed=new List<string>();
  var sent=await Consume(Id,Id,action,permit,delegate(ProcessStartInfo info){executed.Add(Path.GetFileName(info.FileName)+" "+info.Arguments);return true;});
  Assert.Equal(arguments==null?new string[0]:new[]{"shutdown.exe "+arguments},executed);
  Assert.Equal(new[]{Start,"/wol/agent/requests/"+Id+"/result {\"success\":"+(arguments==null?"false":"true")+"}"},sent);
 }

 [Theory]
 [InlineData("0123456789ABCDEF0123456789ABCDEF",Id,"shutdown")]
 [InlineData(Id,"0123","shutdown")]
 [InlineData(Id,Id,"hibernate")]
 public async Task ConsumeDropsAMalformedOfferUnheard(string id,string session,string action){
  // An execute delegate that throws shows it is never reached, and the empty list shows that start
  // is not even called.
  Assert.Empty(await Consume(id,session,action,"",delegate(ProcessStartInfo info){throw new InvalidOperationException();}));
 }

 [Fact]
 public async Task ConsumeReportsNothingWhenExecuteCannotTell(){
  // When execute returns null the outcome is unknown, so no result is posted.
  Assert.Equal(new[]{Start},await Consume(Id,Id,"shutdown","{\"remaining_ms\":3000}",delegate(ProcessStartInfo info){return null;}));
 }

 [Fact]
 public void PairingRulesAndTheProtectedFile(){
  // 48 characters: "fcpc_" plus 43 from the URL-safe base64 alphabet, as many as HomeServer's 32
  // random bytes give once the padding is removed.
  string token="fcpc_"+new string('a',42)+"-";
  Assert.True(new Pairing{token=token,name=new string('n',128)}.Valid());
  // Rejected: a token one character longer, a '.' outside the alphabet, the wrong prefix, a null
  // token, a blank name and a 129-character name.
  foreach(var pairing in new[]{new Pairing{token=token+"a",name="pc"},new Pairing{token=token.Replace('a','.'),name="pc"},new Pairing{token=token.Replace("fcpc","fcpx"),name="pc"},new Pairing{name="pc"},new Pairing{token=token,name=" "},new Pairing{token=token,name=new string('n',129)}})
   Assert.False(pairing.Valid());
  string folder=Path.Combine(Path.GetTempPath(),Guid.NewGuid().ToString("N")),path=Path.Combine(folder,"connection.dat");
  // The folder does not exist beforehand, so Replace creates it; the second call overwrites the
  // first and leaves no other file behind.
  Local.Replace(path,Local.Protect("first"));Local.Replace(path,Local.Protect("second"));
  Assert.Equal("second",Local.Unprotect(File.ReadAllBytes(path)));
  Assert.Equal(new[]{path},Directory.GetFiles(folder));
 }
}}
