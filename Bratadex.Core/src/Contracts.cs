/*
 * Defines the records for device provisioning and the command and reply messages, an HTTP client
 * that posts JSON to a desktop API, a length-prefixed JSON framing for streams, and pure checks on
 * timestamps and release metadata. Api.Call sends a payload with an optional bearer token, caps
 * the response size and turns failures into ClientException codes. Frames.Read and Frames.Write
 * share a 4-byte little-endian length prefix and a 4096-byte cap, so both ends of a stream must
 * use them.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace Bratadex;
public sealed record Provision(int DeviceId,string ServerId,string Ipv4,string Ipv6,string Endpoint,string ServerPublicKey,string[] Dns,string[] AllowedIPs,long AccessUntil,int LeaseSeconds);
public sealed record Command(string Op,string? Token=null,string? ServerId=null);
public sealed record Reply(string State,string? Error=null,string? PublicKey=null,string? Endpoint=null,string? Address=null,long Handshake=0,ulong Received=0,ulong Sent=0,long Started=0);
/// <summary>
/// Code holds the same short error string as Message, so callers can branch on it.
/// </summary>
public sealed class ClientException:Exception{public ClientException(string code):base(code){Code=code;}public string Code{get;}}
public sealed class Api:IDisposable
{
 readonly HttpClient http=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(12)};
 public async Task<T> Call<T>(object payload,string? token=null)
 {
  using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(15));
  using var request=new HttpRequestMessage(HttpMethod.Post,Product.Origin+"/api/desktop"){Content=JsonContent.Create(payload,options:Product.Json)};
  if(token is not null)request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);
  // ResponseHeadersRead lets the body be streamed and size-checked below instead of being buffered
  // whole.
  using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);
  if((int)response.StatusCode is >=300 and <400)throw new ClientException("SITE_ACCESS_RESTRICTED");
  using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);
  // Rejects the body once the total would pass 131072 bytes; for example, 130000 bytes already
  // read plus a 4096-byte chunk fails.
  using var memory=new MemoryStream();var buffer=new byte[4096];while(true){var count=await stream.ReadAsync(buffer,timeout.Token);if(count==0)break;if(memory.Length+count>131072)throw new ClientException("INVALID_RESPONSE");memory.Write(buffer,0,count);}
  var bytes=memory.ToArray();
  // Any non-JSON body gives SITE_ACCESS_RESTRICTED rather than a parse attempt.
  if(response.Content.Headers.ContentType?.MediaType!="application/json")throw new ClientException("SITE_ACCESS_RESTRICTED");
  // A server error code passes through only if it is 1–64 uppercase letters or underscores;
  // otherwise it becomes BACKEND_UNAVAILABLE.
  if(!response.IsSuccessStatusCode){using var d=JsonDocument.Parse(bytes);var error=d.RootElement.TryGetProperty("error",out var e)?e.GetString():null;throw new ClientException(error is not null&&Regex.IsMatch(error,"^[A-Z_]{1,64}$")?error:"BACKEND_UNAVAILABLE");}
  return JsonSerializer.Deserialize<T>(bytes,Product.Json)??throw new ClientException("INVALID_RESPONSE");
 }
 public void Dispose(){http.Dispose();}
}
public static class Frames
{
 public static async Task<T> Read<T>(Stream stream,CancellationToken ct)
 {
  var prefix=new byte[4];await stream.ReadExactlyAsync(prefix,ct);var length=System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(prefix);
  // The length is checked before allocating, so a prefix outside 1..4096 never sizes the buffer.
  if(length<1||length>4096)throw new IOException("IPC_FRAME");var bytes=new byte[length];await stream.ReadExactlyAsync(bytes,ct);
  return JsonSerializer.Deserialize<T>(bytes,Product.Json)??throw new IOException("IPC_JSON");
 }
 public static async Task Write<T>(Stream stream,T message,CancellationToken ct)
 {var bytes=JsonSerializer.SerializeToUtf8Bytes(message,Product.Json);if(bytes.Length>4096)throw new IOException("IPC_FRAME");var prefix=new byte[4];System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(prefix,bytes.Length);await stream.WriteAsync(prefix,ct);await stream.WriteAsync(bytes,ct);await stream.FlushAsync(ct);}
}
public static class ClientPolicy
{
 /// <summary>
 /// With serverNow 1000, heartbeats from 941 to 1005 count as online.
 /// </summary>
 public static bool Online(Server server,long serverNow)=>server.Heartbeat>serverNow-60 && server.Heartbeat<=serverNow+5;
 public static bool Confirmed(Reply reply,long now,long millisecondsSinceBroker)
  => reply.State=="Connected" && reply.Started>0 && reply.Handshake>=reply.Started && reply.Handshake<=now+5 && now-reply.Handshake<=150 && millisecondsSinceBroker>=0 && millisecondsSinceBroker<=15000;
}
public sealed record UpdateRelease(string Version,string Url,long Size,string Sha256);
public static class UpdatePolicy
{
 public static Version Parse(string value)
 {
  // Each part has 1–4 digits, so int.Parse cannot overflow.
  var m=Regex.Match(value,@"^(\d{1,4})\.(\d{1,4})\.(\d{1,4})-beta\.(\d{1,4})$");
  if(!m.Success)throw new InvalidDataException("Invalid release version");
  return new Version(int.Parse(m.Groups[1].Value),int.Parse(m.Groups[2].Value),int.Parse(m.Groups[3].Value),int.Parse(m.Groups[4].Value));
 }
 public static bool Newer(UpdateRelease r,string current)
 {
  // Bad metadata throws instead of returning false.
  if(r.Url!=Product.Origin+"/api/download/windows" || r.Size is<100000 or>200000000 || !Regex.IsMatch(r.Sha256??"","^[a-f0-9]{64}$"))throw new InvalidDataException("Invalid release metadata");
  // Compares part by part, so 1.2.3-beta.10 is newer than 1.2.3-beta.9.
  return Parse(r.Version)>Parse(current);
 }
}
