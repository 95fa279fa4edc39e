/*
 * Talks to a backup web service over one shared HttpClient. Request sends JSON calls, Upload sends
 * an archive in parts, Download fetches and verifies an archive, and ActivateServices posts a
 * shared-services activation. Replies to Request and to each upload part pass through Read, which
 * caps the body size, parses a CloudReply and turns a non-success status into a
 * CloudRequestException carrying the server's message or a FailureMessage text. An upload must
 * open a session with POST uploads, then PUT numbered parts, then POST complete. The trailing
 * classes only hold device, local-backup and status values.
 */
using Dalrarel.Access;
using Dalrarel.Access.Backups;
using Dalrarel.Access.SharedServices;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
namespace RenveRen.Services {
	public sealed class CloudBackupClient {
		/// <summary>
		/// uploadTimeout is the idle window granted to Upload; it is re-armed after each step
		/// rather than bounding the whole upload.
		/// </summary>
		private readonly HttpClient http; private readonly TimeSpan uploadTimeout;
		public CloudBackupClient( string baseUrl="https://store-backup.example/tiendita-local-respaldos/api/v1/", HttpMessageHandler handler=null, TimeSpan? uploadTimeout=null ) {
			// The timeout must lie in (0, 15 min]. Plain http is accepted only for loopback hosts.
			// The default handler disables redirects, while a supplied handler keeps its own
			// settings. HttpClient buffers at most 256 KiB of any response, and the user agent
			// carries the assembly version in three components, such as 1.4.2.
			this.uploadTimeout=uploadTimeout ?? TimeSpan.FromMinutes(15); if(this.uploadTimeout<=TimeSpan.Zero || this.uploadTimeout>TimeSpan.FromMinutes(15)) throw new ArgumentOutOfRangeException("uploadTimeout"); Uri endpoint=new Uri(baseUrl); if(endpoint.Scheme!="https" && !(endpoint.IsLoopback && endpoint.Scheme=="http")) throw new ArgumentException("Los respaldos requieren HTTPS."); http=new HttpClient(handler ?? new HttpClientHandler{AllowAutoRedirect=false}){BaseAddress=endpoint,Timeout=TimeSpan.FromMinutes(15),MaxResponseContentBufferSize=256L*1024}; http.DefaultRequestHeaders.UserAgent.ParseAdd("RenveRen/"+typeof(CloudBackupClient).Assembly.GetName().Version.ToString(3));
		}
		public async Task<CloudReply> Request( string route, string token=null, object data=null, string method=null, CancellationToken cancellation=default(CancellationToken) ) {
			// Without an explicit method, a null payload means GET and any payload means POST.
			// Only the three listed request types are serialized, and any other object is rejected
			// before sending. A route ending in /complete gets 5 minutes, since the server
			// finishes the upload there, while every other call gets 30 seconds, linked to the
			// caller's token.
			using(var request=new HttpRequestMessage(new HttpMethod(method ?? (data==null ? "GET" : "POST")), route)) { if(token!=null) request.Headers.Authorization=new AuthenticationHeaderValue("Bearer", token); if(data is CloudAuthRequest) request.Content=new ByteArrayContent(WireJson.Encode((CloudAuthRequest)data)); else if(data is CloudLinkRequest) request.Content=new ByteArrayContent(WireJson.Encode((CloudLinkRequest)data)); else if(data is CloudBackup) request.Content=new ByteArrayContent(WireJson.Encode((CloudBackup)data)); else if(data!=null) throw new ArgumentException("Solicitud de respaldo inválida."); if(request.Content!=null) request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json"); using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation)) { timeout.CancelAfter(route.EndsWith("/complete",StringComparison.Ordinal) ? TimeSpan.FromMinutes(5) : TimeSpan.FromSeconds(30)); using(var response=await http.SendAsync(request,timeout.Token).ConfigureAwait(false)) return await Read(response).ConfigureAwait(false); } }
		}
		static async Task<CloudReply> Read( HttpResponseMessage response ) {
			// The body is parsed even on failure so the server's own message can be shown. Parse
			// errors are swallowed and leave reply null.
			CloudReply reply=null; try { byte[] bytes=await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false); if(bytes.Length>256*1024) throw new FormatException("Respuesta demasiado grande."); using(var input=new MemoryStream(bytes)) reply=(CloudReply)new DataContractJsonSerializer(typeof(CloudReply)).ReadObject(input); } catch(Exception exception) when(exception is FormatException || exception is SerializationException) {}
			// Failure wins over parsing: a non-success status always throws, and a successful
			// response with an unparseable body throws InvalidOperationException instead of
			// returning null.
			if(!response.IsSuccessStatusCode) throw new CloudRequestException((int)response.StatusCode,reply?.Message ?? FailureMessage((int)response.StatusCode)); return reply ?? throw new InvalidOperationException("Respuesta de respaldo inválida.");
		}
		/// <summary>
		/// Maps HTTP statuses to user-facing text: 401, 403, 404 and 429 get specific advice, and
		/// any other status gets a generic message that includes the number.
		/// </summary>
		public static string FailureMessage( int status ) {
			if(status==401) return "Tu autorización de nube venció. Abre Cuenta y nube e inicia sesión con el dueño vinculado.";
			if(status==403) return "El servidor rechazó esta conexión. Revisa el estado desde Cuenta y nube; no cambies el dueño ni borres tus copias.";
			if(status==404) return "No se encontró el servicio de nube (404). Reintenta desde Cuenta y nube; si continúa, contacta soporte. Tus copias locales se conservan.";
			if(status==429) return "Se hicieron varias solicitudes seguidas. Espera unos minutos y vuelve a intentar.";
			return "El servicio de nube no está disponible ("+status+"). Se conserva la copia local; vuelve a intentar más tarde.";
		}
		public async Task<CloudReply> Upload( string path, string token, CloudBackup metadata, Action<long,long,bool> progress=null, CancellationToken cancellation=default(CancellationToken) ) {
			// If the server answers the session request with state complete, no parts are sent.
			// Otherwise the returned id must be a 32-hex-digit Guid in N format before it is used
			// in part URLs. Each CancelAfter call restarts the window, so a slow but steady upload
			// can exceed uploadTimeout overall.
			using(var limit=CancellationTokenSource.CreateLinkedTokenSource(cancellation)) { limit.CancelAfter(uploadTimeout); if(metadata==null) throw new ArgumentNullException("metadata"); if(progress!=null) progress(0,metadata.Bytes,false); CloudReply start=await Request("uploads",token,metadata,cancellation:limit.Token).ConfigureAwait(false); if(start.State=="complete") return start; Guid backup; if(!Guid.TryParseExact(start.BackupId,"N",out backup)) throw new InvalidOperationException("Identificador de respaldo inválido."); limit.CancelAfter(uploadTimeout); using(var input=File.OpenRead(path)) { byte[] buffer=new byte[8*1024*1024]; int part=0;
				// The inner loop fills the 8 MiB buffer until it is full or the file ends, so
				// every part except the last is exactly 8 MiB. For example, a 20 MiB file is sent
				// as parts 0 and 1 of 8 MiB and part 2 of 4 MiB. Each part carries its own SHA-256
				// header, and Read makes a rejected part throw.
				while(input.Position<input.Length) { int count=0; while(count<buffer.Length) { int read=await input.ReadAsync(buffer,count,buffer.Length-count,limit.Token).ConfigureAwait(false); if(read==0) break; count+=read; } using(var request=new HttpRequestMessage(HttpMethod.Put,"uploads/"+start.BackupId+"/parts/"+part)) { request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token); using(var chunk=new MemoryStream(buffer,0,count,false)) request.Headers.Add("X-Part-Sha256",BackupArchive.Digest(chunk)); request.Content=new ByteArrayContent(buffer,0,count); request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/octet-stream"); using(var response=await http.SendAsync(request,limit.Token).ConfigureAwait(false)) await Read(response).ConfigureAwait(false); } limit.CancelAfter(uploadTimeout); part++; if(progress!=null) progress(input.Position,input.Length,false); }
				// Progress reports (done, total, finished). finished is true only here, just
				// before the complete call.
				if(progress!=null) progress(input.Length,input.Length,true); return await Request("uploads/"+start.BackupId+"/complete",token,method:"POST",cancellation:limit.Token).ConfigureAwait(false);
			} }
		}
		public async Task Download( CloudBackup backup, string token, string path ) {
			// The id must be an N-format Guid and the size must lie within 1 byte to 512 MiB. An
			// existing destination is refused, so a failed download can never remove a file this
			// method did not create.
			Guid id; if(!Guid.TryParseExact(backup.Id,"N",out id) || backup.Bytes<1 || backup.Bytes>512L*1024*1024) throw new InvalidOperationException("Respaldo inválido."); if(File.Exists(path)) throw new IOException("La descarga requiere un archivo de destino nuevo."); bool created=false;
			try { using(var request=new HttpRequestMessage(HttpMethod.Get,"backups/"+backup.Id+"/content")) {
				// Headers are read first so Content-Length can be compared with the expected size
				// before anything is written. CreateNew fails if the file appeared meanwhile, and
				// created is set only after that call succeeds.
				request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token); using(var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false)) { if(!response.IsSuccessStatusCode) { await Read(response).ConfigureAwait(false); return; } if(response.Content.Headers.ContentLength!=backup.Bytes) throw new InvalidDataException("El tamaño del respaldo no coincide."); using(var input=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write)) { created=true; byte[] buffer=new byte[80*1024]; long total=0;
					// The running total catches a server that sends more bytes than announced,
					// stopping before the extra data is written.
					for(;;) { int read=await input.ReadAsync(buffer,0,buffer.Length).ConfigureAwait(false); if(read==0) break; total+=read; if(total>backup.Bytes) throw new InvalidDataException("El respaldo excede el tamaño esperado."); await output.WriteAsync(buffer,0,read).ConfigureAwait(false); }
					if(total!=backup.Bytes) throw new InvalidDataException("La descarga quedó incompleta.");
				}
				// The digest is computed after the output stream is closed, so it covers the fully
				// flushed file.
				if(BackupArchive.Digest(path)!=backup.Sha256) throw new InvalidDataException("La descarga está incompleta o dañada.");
			} } } catch { if(created && File.Exists(path)) File.Delete(path); throw; } 
		}
		/// <summary>
		/// This call uses its own 75-second limit, which no caller token can cancel.
		/// </summary>
		public async Task<ServicesActivationReply> ActivateServices( ServicesActivationRequest data, string token ) {
			if(data==null || data.Plan==null || string.IsNullOrEmpty(token)) throw new ArgumentException("Verifica primero tu cuenta compartida.");
			using(var request=new HttpRequestMessage(HttpMethod.Post,"shared/services/activate")) { using(var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(75))) {
				request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token); request.Content=new ByteArrayContent(WireJson.Encode(data)); request.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
				// A failed status is reported through Read; the explicit throw covers a failure
				// body that Read still accepted. A successful body is parsed directly with the
				// same 256 KiB cap, and a null result counts as unconfirmed.
				using(var response=await http.SendAsync(request,timeout.Token).ConfigureAwait(false)) { if(!response.IsSuccessStatusCode) { await Read(response).ConfigureAwait(false); throw new InvalidOperationException("El servicio no confirmó la configuración."); } byte[] body=await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false); if(body.Length>256*1024) throw new InvalidOperationException("Respuesta de servicios demasiado grande."); using(var input=new MemoryStream(body)) return (ServicesActivationReply)new DataContractJsonSerializer(typeof(ServicesActivationReply)).ReadObject(input) ?? throw new InvalidOperationException("La configuración no quedó confirmada."); }
			} }
		}
	}
	public sealed class CloudDeviceState {
		/// <summary>
		/// Device credentials plus the paths, UTC stamps and hashes of the latest local and cloud
		/// backups.
		/// </summary>
		public string AccountId {get;set;} public string Email {get;set;} public string DeviceToken {get;set;} public string DeviceId {get;set;} public CloudBranch Branch {get;set;} public string LastLocal {get;set;} public string LastCloud {get;set;} public string PendingPath {get;set;}
		public string LastLocalUtc {get;set;} public string LastCloudUtc {get;set;} public string LastLocalSha256 {get;set;} public string LastCloudSha256 {get;set;} public string LastBackupId {get;set;}
	}
	/// <summary>
	/// Describes one local backup file; Bytes and LastWriteUtcTicks allow checking whether the file
	/// changed after it was recorded.
	/// </summary>
	public sealed class LocalBackupState { public string Path {get;set;} public string CreatedUtc {get;set;} public string Sha256 {get;set;} public string BasePath {get;set;} public long Bytes {get;set;} public long LastWriteUtcTicks {get;set;} }
	public sealed class CloudBackupStatus {
		/// <summary>
		/// Flags and text for displaying backup state, with Percent as the progress value.
		/// </summary>
		public bool Primary {get;set;} public bool Linked {get;set;} public bool DeviceAuthorized {get;set;} public bool Busy {get;set;} public bool Pending {get;set;} public bool UpToDate {get;set;}
		public string Stage {get;set;} public string Detail {get;set;} public int Percent {get;set;} public string LastLocalUtc {get;set;} public string LastCloudUtc {get;set;} public string LocalPath {get;set;} public string Email {get;set;} public string Branch {get;set;} public string Error {get;set;}
		public int IntervalMinutes {get;set;} public bool Automatic {get;set;}
	}
}
