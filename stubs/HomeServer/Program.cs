/*
 * A stand-in for the home server, for trying and testing the PC program on this machine; it is not
 * the real server. It listens on the loopback prefix given as its argument, answers the agent
 * endpoints that the program calls, and prints each call with its status. Lines on standard input
 * stand in for the web site: code <MAC> <name>, shutdown, restart, unlink, lock and unlock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace HomeServer {
 sealed class Pc{public string Mac,Name;}
 sealed class Request{public string Id,Session,Action;public Pc Pc;public bool Handed;public DateTime Expires;}
 static class Program{
  const string Alphabet="23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
  static readonly object gate=new object();
  static readonly JavaScriptSerializer json=new JavaScriptSerializer();
  static readonly RandomNumberGenerator random=RandomNumberGenerator.Create();
  static readonly Dictionary<string,Pc> codes=new Dictionary<string,Pc>(),tokens=new Dictionary<string,Pc>();
  static readonly List<Request> requests=new List<Request>();
  static bool locked;
  static void Main(string[] args){
   var listener=new HttpListener();listener.Prefixes.Add(args[0]);listener.Start();
   new Thread(delegate(){while(true){var context=listener.GetContext();ThreadPool.QueueUserWorkItem(delegate{Serve(context);});}}){IsBackground=true}.Start();
   Console.WriteLine("listening on "+args[0]);
   string line;
   while((line=Console.ReadLine())!=null)lock(gate){Command(line.Split(new[]{' '},3,StringSplitOptions.RemoveEmptyEntries));Monitor.PulseAll(gate);}
  }
  static byte[] Bytes(int count){var bytes=new byte[count];random.GetBytes(bytes);return bytes;}
  static void Command(string[] words){
   switch(words.Length==0?"":words[0]){
    case"code":
     if(words.Length<3){Console.WriteLine("usage: code <MAC> <name>");return;}
     string code=new string(Bytes(12).Select(delegate(byte b){return Alphabet[b%32];}).ToArray());
     codes[code]=new Pc{Mac=words[1].ToUpperInvariant().Replace('-',':'),Name=words[2]};
     Console.WriteLine("code "+code.Substring(0,4)+"-"+code.Substring(4,4)+"-"+code.Substring(8));return;
    case"shutdown":case"restart":
     foreach(Pc pc in tokens.Values.Distinct()){requests.Add(new Request{Id=Guid.NewGuid().ToString("N"),Session=Guid.NewGuid().ToString("N"),Action=words[0],Pc=pc,Expires=DateTime.UtcNow.AddMinutes(1)});Console.WriteLine(words[0]+" queued for "+pc.Name);}
     return;
    case"unlink":Console.WriteLine("unlinked "+tokens.Count+" token(s)");tokens.Clear();return;
    case"lock":case"unlock":locked=words[0]=="lock";Console.WriteLine("account "+words[0]+"ed");return;
    default:Console.WriteLine("commands: code <MAC> <name>, shutdown, restart, unlink, lock, unlock");return;
   }
  }
  static void Serve(HttpListenerContext context){
   string path=context.Request.Url.AbsolutePath,auth=context.Request.Headers["Authorization"]??"",token=auth.StartsWith("Bearer ")?auth.Substring(7):"";
   int status=404;object answer=null;
   try{
    string body=new StreamReader(context.Request.InputStream,Encoding.UTF8).ReadToEnd();
    var input=body==""?new Dictionary<string,object>():json.Deserialize<Dictionary<string,object>>(body);
    string[] parts=path.Split('/');
    lock(gate){
     Pc pc;tokens.TryGetValue(token,out pc);
     if(path=="/wol/agent/pair")status=Pair(input,out answer);
     else if(path=="/wol/agent/poll")status=Poll(pc,token,out answer);
     else if(path=="/wol/agent/unlink"){status=tokens.Remove(token)?204:401;}
     else if(parts.Length==6&&path.StartsWith("/wol/agent/requests/")){
      // Only the PC's own handed-out request is known to it.
      Request request=requests.FirstOrDefault(delegate(Request r){return pc!=null&&r.Pc==pc&&r.Handed&&r.Id==parts[4];});
      double left=request==null?0:(request.Expires-DateTime.UtcNow).TotalMilliseconds;
      if(parts[5]=="start"&&request!=null&&left>0&&Equals(input["session"],request.Session)){status=200;answer=new{remaining_ms=(int)Math.Min(5000,left),action=request.Action};}
      else if(parts[5]=="result"&&request!=null){status=204;Console.WriteLine("result of "+request.Action+" on "+pc.Name+": "+(Equals(input["success"],true)?"success":"failure"));}
     }
    }
   }catch(Exception){status=400;}
   Console.WriteLine("POST "+path+" "+status);
   try{
    context.Response.StatusCode=status;
    if(answer!=null){byte[] bytes=Encoding.UTF8.GetBytes(json.Serialize(answer));context.Response.ContentType="application/json";context.Response.OutputStream.Write(bytes,0,bytes.Length);}
    context.Response.Close();
   }catch(Exception){} // The program may have given up on the call.
  }
  static int Pair(Dictionary<string,object> input,out object answer){
   answer=null;
   if(locked)return 423;
   string code=((input["code"] as string)??"").Replace("-","");Pc pc;
   if(!codes.TryGetValue(code,out pc))return 404;
   if(!((IEnumerable)input["macs"]).Cast<object>().Contains(pc.Mac))return 409;
   codes.Remove(code);
   string token="fcpc_"+Convert.ToBase64String(Bytes(32)).TrimEnd('=').Replace('+','-').Replace('/','_');
   tokens[token]=pc;answer=new{token=token,name=pc.Name};return 200;
  }
  /// <summary>
  /// Holds the call until a power request waits for the PC, its token is revoked or the account
  /// is locked, and answers 204 after 15 seconds, under the program's 17 second limit.
  /// </summary>
  static int Poll(Pc pc,string token,out object answer){
   answer=null;DateTime end=DateTime.UtcNow.AddSeconds(15);
   while(true){
    if(!tokens.ContainsKey(token))return 401;
    if(locked)return 423;
    Request request=requests.FirstOrDefault(delegate(Request r){return r.Pc==pc&&!r.Handed&&r.Expires>DateTime.UtcNow;});
    if(request!=null){request.Handed=true;answer=new{id=request.Id,session=request.Session,action=request.Action};return 200;}
    TimeSpan left=end-DateTime.UtcNow;
    if(left<=TimeSpan.Zero)return 204;
    Monitor.Wait(gate,left);
   }
  }
 }}
