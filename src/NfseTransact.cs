/*
 * Sends a prepared NFS-e request over HTTP and turns the outcome into an attested envelope string.
 * A query makes one GET, plus two more for the NFS-e and its events when an event key is set; any
 * other request is POSTed and journaled, with Begin before sending and Store or StoreNetworkError
 * afterwards. An exception that Transient accepts gives a network-error envelope instead. If
 * journaling the result fails, the envelope is carried in an UnstoredResponseException.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
namespace GarsaNix {
public static partial class NfseCore {
 // Validation and signing happen before anything is sent; only the HTTP exchange counts as an attempt.
 internal static async Task<string> Transact(LoadedNfse loaded,X509Certificate2 cert,ChainResult chain,ExchangeJournal journal,PreparedNfse prepared,HttpClient client,CancellationToken token){
  if(prepared==null)prepared=Prepare(loaded,cert,DateTime.UtcNow);var r=loaded.Request;
  Tuple<int,string> main=null,nfse=null,events=null;
  if(!prepared.Query)journal.Begin(loaded.Sha256,prepared.Body);
  // All requests of one call share a single 45-second budget, which also ends early when the
  // caller's token is cancelled.
  try{using(var timeout=CancellationTokenSource.CreateLinkedTokenSource(token)){timeout.CancelAfter(TimeSpan.FromSeconds(45));
   if(prepared.Query){main=await Http(client,HttpMethod.Get,prepared.Url,null,timeout.Token).ConfigureAwait(false);if(!string.IsNullOrEmpty(prepared.EventKey)){nfse=await Http(client,HttpMethod.Get,Base(r)+"/nfse/"+prepared.EventKey,null,timeout.Token).ConfigureAwait(false);events=await Http(client,HttpMethod.Get,Base(r)+"/nfse/"+prepared.EventKey+"/eventos",null,timeout.Token).ConfigureAwait(false);}}
   else main=await Http(client,HttpMethod.Post,prepared.Url,prepared.Body,timeout.Token).ConfigureAwait(false);}}
  catch(Exception ex){if(!Transient(ex))throw;
   var failed=Attest(loaded,chain,cert,"network-error",0,null,0,null,0,null,prepared.SignedXml);if(prepared.Query)return failed;
   try{journal.StoreNetworkError(loaded);}catch(Exception caught){if(caught is UnstoredResponseException)throw;throw new UnstoredResponseException(failed);}return failed;}
  var envelope=Attest(loaded,chain,cert,"response",main.Item1,main.Item2,nfse==null?0:nfse.Item1,nfse==null?null:nfse.Item2,events==null?0:events.Item1,events==null?null:events.Item2,prepared.SignedXml);if(prepared.Query)return envelope;
  try{journal.Store(loaded,envelope,main.Item2);}catch(Exception caught){if(caught is UnstoredResponseException)throw;throw new UnstoredResponseException(envelope);}return envelope;
 }
}
}
