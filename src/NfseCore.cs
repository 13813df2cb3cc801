/*
 * Handles ERP requests for the national NFS-e system. Load checks a JSON request field by field.
 * ValidateDps and ValidateCancel check the embedded XML against that request, and Prepare signs it
 * and builds the URL and gzip-Base64 JSON body for emission, cancellation or a plain query. Http
 * sends one call with a cap on the reply size, and Attest wraps the outcome in a payload signed
 * with the same certificate for the ERP to import. Execute checks the certificate chain, builds a
 * client that presents the certificate for TLS, and hands off to Transact with the journal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using System.Web.Script.Serialization;
using System.IO.Compression;
namespace GarsaNix {
public static partial class NfseCore {
 /// <summary>
 /// The environment field picks between the restricted production (test) base URL and production.
 /// </summary>
 public const string Format = "ixdaria.nfse-request.v1", ResponseFormat = "ixdaria.nfse-response.v1", Ns = "http://www.sped.fazenda.gov.br/nfse", BaseUrl = "https://sefin.producaorestrita.nfse.gov.br/SefinNacional", ProductionUrl = "https://sefin.nfse.gov.br/SefinNacional";
 public const string SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256", DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256";
 /// <summary>
 /// Limits: 256 KiB for the request file, 200,000 characters of DPS XML and 2 MiB for an HTTP reply
 /// body.
 /// </summary>
 public const int MaximumRequestBytes = 262144, MaximumDpsChars = 200000, MaximumResponseBytes = 2097152;
 /// <summary>
 /// No BOM is emitted and invalid bytes throw, so every decode also validates the UTF-8.
 /// </summary>
 static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
 public static string Base(NfseRequest r) { return r.environment == "production" ? NfseCore.ProductionUrl : NfseCore.BaseUrl; }
 /// <summary>
 /// The tpAmb value the XML must carry: "1" for production and "2" otherwise, which after Load can
 /// only mean restricted.
 /// </summary>
 public static string Amb(NfseRequest r) { return r.environment == "production" ? "1" : "2"; }
 /// <summary>
 /// Caps JSON text length and nesting depth for every parse and serialization in this class.
 /// </summary>
 static JavaScriptSerializer Json() { var j=new JavaScriptSerializer(); j.MaxJsonLength=8388608; j.RecursionLimit=24; return j; }
 static void Require(bool condition,string message){if(!condition) throw new DiagnosticException(message);}
 /// <summary>
 /// $ is rewritten to \z because in .NET $ also matches before a final newline; with \z, an id
 /// followed by "\n" no longer passes. A null string never matches.
 /// </summary>
 static bool Match(string s,string expression){return s!=null && Regex.IsMatch(s,expression.Replace("$","\\z"),RegexOptions.CultureInvariant);}
 /// <summary>
 /// Only stamps ending in 'Z' are accepted, and they are kept as UTC. Anything else, including
 /// null, throws.
 /// </summary>
 static DateTime Date(string value){var result=default(DateTime);if(value==null||!value.EndsWith("Z",StringComparison.Ordinal)||!DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out result))throw new DiagnosticException("Data da solicitação inválida.");return result;}
 /// <summary>
 /// Detection only: any decoding or parse error yields false instead of throwing.
 /// </summary>
 public static bool IsNfse(byte[] bytes){try{var root=Json().Deserialize<Dictionary<string,object>>(Utf8.GetString(bytes));object f;return root!=null&&root.TryGetValue("format",out f)&&Format.Equals(f);}catch{return false;}}
 public static LoadedNfse Load(byte[] bytes,DateTime now,bool checkTime=true){
  // The request must be 1 to 262,144 bytes of strict UTF-8 with no leading BOM. Its JSON must hold
  // exactly the thirteen allowed keys, all with string values; because the count equals the set
  // size and every key is in the set, each field is present and none is null. DiagnosticExceptions
  // pass through, and other parse errors map to one message.
  Require(bytes!=null&&bytes.Length>0&&bytes.Length<=MaximumRequestBytes,"Solicitação de NFS-e vazia ou maior que 256 KB.");string text;try{text=Utf8.GetString(bytes);}catch{throw new DiagnosticException("Solicitação não está em UTF-8 válido.");}Require(!text.StartsWith("\uFEFF",StringComparison.Ordinal),"Gere novamente a solicitação pelo ERP (UTF-8 sem BOM).");NfseRequest r;try{var root=Json().Deserialize<Dictionary<string,object>>(text);var allowed=new HashSet<string>(new[]{"format","id","documentId","nonce","operation","environment","cnpj","dpsId","dpsXml","chave","eventXml","issuedAt","expiresAt"});Require(root!=null&&root.Count==allowed.Count&&root.Keys.All(allowed.Contains)&&root.Values.All(v=>v is string),"Campos inesperados, ausentes ou de tipo inválido na solicitação de NFS-e.");r=Json().Deserialize<NfseRequest>(text);}catch(DiagnosticException){throw;}catch{throw new DiagnosticException("JSON de solicitação de NFS-e inválido.");}
  // dpsId has 45 characters: 'DPS', a 7-character municipality code at 3–9, a '2' at index 10, the
  // 14-digit CNPJ at 11–24 matching the request, a 5-digit series at 25–29 and a 15-digit number
  // at 30–44. The regex runs before the indexing, so the length is guaranteed when dpsId[10] and
  // Substring are reached.
  Require(r.format==Format&&(r.environment=="restricted"||r.environment=="production"),"Somente solicitações de NFS-e em produção restrita (testes) ou produção são aceitas.");Require(r.operation=="emit"||r.operation=="query"||r.operation=="cancel","Operação de NFS-e não suportada.");Require(Match(r.id,"^[A-Za-z0-9:_-]{1,150}$")&&Match(r.documentId,"^[A-Za-z0-9:_-]{1,150}$")&&Match(r.nonce,"^[A-Za-z0-9_-]{16,150}$"),"Identificação da solicitação inválida.");Require(FiscalCore.ValidCnpj(r.cnpj)&&Match(r.dpsId,"^DPS[0-9]{42}$")&&r.dpsId[10]=='2'&&r.dpsId.Substring(11,14)==r.cnpj,"Identificador da DPS inválido ou de outro CNPJ.");Require(r.chave==string.Empty||Match(r.chave,"^[0-9]{50}$"),"Chave da NFS-e inválida.");
  // Each operation carries only its own fields: emission needs DPS XML and no key or event, a
  // query neither kind of XML, and a cancellation a 50-digit key and an event of at most 20,000
  // characters.
  if(r.operation=="emit") Require(r.dpsXml.Length>0&&r.dpsXml.Length<=MaximumDpsChars&&r.chave==string.Empty&&r.eventXml==string.Empty,"Envio exige somente a DPS.");
  else if(r.operation=="query") Require(r.dpsXml==string.Empty&&r.eventXml==string.Empty,"A consulta não deve conter DPS nem evento.");
  else Require(r.dpsXml==string.Empty&&r.chave.Length==50&&r.eventXml.Length>0&&r.eventXml.Length<=20000,"Cancelamento exige a chave da NFS-e e o pedido de evento.");
  // The validity window must be exactly 15 minutes. With checkTime, the clock may be up to 5
  // minutes before issuedAt and no later than expiresAt, so a request issued at T is usable from
  // T−5 to T+15 minutes.
  var issued=Date(r.issuedAt);var expires=Date(r.expiresAt);Require(expires-issued==TimeSpan.FromMinutes(15),"Prazo da solicitação inválido.");if(checkTime)Require(now.ToUniversalTime()>=issued.AddMinutes(-5)&&now.ToUniversalTime()<=expires,"Solicitação expirada ou relógio incorreto. Gere uma nova no ERP; consulte antes de repetir um envio incerto.");
  return new LoadedNfse(r,bytes);
 }
 /// <summary>
 /// Looks only at direct children in the NFS-e namespace; no match or several matches throw with
 /// the field name.
 /// </summary>
 static string Text(XmlElement parent,string name){var children=parent.ChildNodes.OfType<XmlElement>().Where(e=>e.LocalName==name&&e.NamespaceURI==Ns).ToArray();Require(children.Length==1,"Campo da DPS ausente ou duplicado: "+name);return children[0].InnerText;}
 public static XmlDocument ValidateDps(LoadedNfse loaded,X509Certificate2 cert,DateTime now){
  // The certificate is checked against the request's CNPJ before any XML is parsed, and
  // ExchangeCore.Xml failures of any kind become one message.
  var r=loaded.Request;FiscalCore.CheckCertificate(cert,r.cnpj,now);XmlDocument doc;try{doc=ExchangeCore.Xml(r.dpsXml,MaximumDpsChars);}catch{throw new DiagnosticException("DPS inválida ou com conteúdo proibido.");}
  // Every element must be in the NFS-e namespace with no prefix, and exactly one element may carry
  // an Id, ID or id attribute. A DPS that already holds a signature, or a second referenceable
  // node, is therefore refused, and that single Id is the one Sign references.
  var root=doc.DocumentElement;Require(root.LocalName=="DPS"&&root.NamespaceURI==Ns&&root.Prefix==string.Empty&&root.GetAttribute("versao")=="1.01","A solicitação deve conter uma DPS 1.01 do padrão nacional.");Require(doc.SelectNodes("//*").OfType<XmlElement>().All(e=>e.NamespaceURI==Ns&&e.Prefix==string.Empty)&&doc.SelectNodes("//*[@Id or @ID or @id]").Count==1,"DPS com namespace, assinatura ou identificador inesperado.");
  // Cross-checks infDPS against dpsId. cLocEmi must equal characters 3–9, and serie and nDPS are
  // zero-padded before comparing, so serie "1" becomes "00001" and must equal characters 25–29.
  var children=root.ChildNodes.OfType<XmlElement>().ToArray();Require(children.Length==1&&children[0].LocalName=="infDPS","A DPS deve conter somente infDPS antes da assinatura.");var inf=children[0];Require(inf.GetAttribute("Id")==r.dpsId,"Identificador da DPS difere da solicitação.");Require(Text(inf,"tpAmb")==Amb(r)&&Text(inf,"tpEmit")=="1","O ambiente da DPS (tpAmb) difere da solicitação, ou a DPS não foi emitida pelo prestador.");Require(Text(inf,"cLocEmi")==r.dpsId.Substring(3,7)&&Text(inf,"serie").PadLeft(5,'0')==r.dpsId.Substring(25,5)&&Text(inf,"nDPS").PadLeft(15,'0')==r.dpsId.Substring(30,15),"Município, série ou número diferem do identificador da DPS.");
  // prest is found by local name alone, since the namespace rule above already confines it. Text
  // then requires exactly one CNPJ child equal to the request's.
  var prest=inf.ChildNodes.OfType<XmlElement>().Where(e=>e.LocalName=="prest").ToArray();Require(prest.Length==1&&Text(prest[0],"CNPJ")==r.cnpj,"O prestador da DPS difere do CNPJ da solicitação.");return doc;
 }
 /// <summary>
 /// Applies the same structural checks as ValidateDps, here to a cancellation event request.
 /// </summary>
 public static XmlDocument ValidateCancel(LoadedNfse loaded,X509Certificate2 cert,DateTime now){
  var r=loaded.Request;FiscalCore.CheckCertificate(cert,r.cnpj,now);XmlDocument doc;try{doc=ExchangeCore.Xml(r.eventXml,20000);}catch{throw new DiagnosticException("Pedido de cancelamento inválido ou com conteúdo proibido.");}
  var root=doc.DocumentElement;Require(root.LocalName=="pedRegEvento"&&root.NamespaceURI==Ns&&root.Prefix==string.Empty&&root.GetAttribute("versao")=="1.01","A solicitação deve conter um pedido de evento 1.01 do padrão nacional.");Require(doc.SelectNodes("//*").OfType<XmlElement>().All(e=>e.NamespaceURI==Ns&&e.Prefix==string.Empty)&&doc.SelectNodes("//*[@Id or @ID or @id]").Count==1,"Pedido de evento com namespace, assinatura ou identificador inesperado.");
  // The Id must be 'PRE' + the 50-digit key + '101101', the code of the e101101 element checked
  // below, which gives a 59-character identifier.
  var children=root.ChildNodes.OfType<XmlElement>().ToArray();Require(children.Length==1&&children[0].LocalName=="infPedReg","O pedido deve conter somente infPedReg antes da assinatura.");var inf=children[0];Require(inf.GetAttribute("Id")=="PRE"+r.chave+"101101","Identificador do pedido de cancelamento difere da chave.");Require(Text(inf,"tpAmb")==Amb(r)&&Text(inf,"CNPJAutor")==r.cnpj&&Text(inf,"chNFSe")==r.chave,"Pedido de outro ambiente, de outro autor ou de outra NFS-e.");
  // The reason code must be 1, 2 or 9, and the reason text must be 15 to 255 characters long.
  var ev=inf.ChildNodes.OfType<XmlElement>().Where(e=>e.LocalName=="e101101").ToArray();Require(ev.Length==1&&Text(ev[0],"xDesc")=="Cancelamento de NFS-e"&&new[]{"1","2","9"}.Contains(Text(ev[0],"cMotivo"))&&Text(ev[0],"xMotivo").Length>=15&&Text(ev[0],"xMotivo").Length<=255,"Somente o cancelamento de NFS-e (e101101) com motivo válido é aceito.");return doc;
 }
 public static string Sign(XmlDocument doc,X509Certificate2 cert,string id){
  // Builds an enveloped XMLDSig signature with RSA-SHA256, SHA-256 digests and inclusive C14N over
  // the element whose Id equals id. It embeds the certificate in KeyInfo and appends the Signature
  // as the root's last child. The RSA key is disposed after signing, and the whole signed document
  // is returned.
  using(var key=cert.GetRSAPrivateKey()){Require(key!=null,"Certificado sem chave RSA utilizável.");var sx=new SignedXml(doc){SigningKey=key};sx.SignedInfo.CanonicalizationMethod=SignedXml.XmlDsigC14NTransformUrl;sx.SignedInfo.SignatureMethod=SignatureMethod;var reference=new Reference("#"+id){DigestMethod=DigestMethod};reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());reference.AddTransform(new XmlDsigC14NTransform());sx.AddReference(reference);var info=new KeyInfo();info.AddClause(new KeyInfoX509Data(cert));sx.KeyInfo=info;sx.ComputeSignature();doc.DocumentElement.AppendChild(doc.ImportNode(sx.GetXml(),true));}return doc.OuterXml;
 }
 /// <summary>
 /// leaveOpen keeps the MemoryStream usable after the GZipStream is disposed. Disposing the
 /// GZipStream first writes the gzip trailer, so ToArray returns a complete stream.
 /// </summary>
 public static string GzipBase64(string xml){var raw=Utf8.GetBytes(xml);using(var output=new MemoryStream()){using(var gz=new GZipStream(output,CompressionLevel.Optimal,true))gz.Write(raw,0,raw.Length);return Convert.ToBase64String(output.ToArray());}}
 internal static PreparedNfse Prepare(LoadedNfse loaded,X509Certificate2 cert,DateTime now){
  var r=loaded.Request;
  // A query signs nothing and sends no body. It checks the certificate, targets /dps/ plus dpsId
  // without its 'DPS' prefix, and keeps chave as EventKey.
  if(r.operation=="query"){FiscalCore.CheckCertificate(cert,r.cnpj,now);return new PreparedNfse{Query=true,Url=Base(r)+"/dps/"+r.dpsId.Substring(3),SignedXml=string.Empty,EventKey=r.chave};}
  // A cancellation posts the signed event, gzipped and Base64-encoded, to the events URL of the
  // NFS-e key.
  if(r.operation=="cancel"){var cdoc=ValidateCancel(loaded,cert,now);var csigned=Sign(cdoc,cert,"PRE"+r.chave+"101101");return new PreparedNfse{Url=Base(r)+"/nfse/"+r.chave+"/eventos",Body=Json().Serialize(new Dictionary<string,string>{{"pedidoRegistroEventoXmlGZipB64",GzipBase64(csigned)}}),SignedXml=csigned};}
  // Emission is the remaining case, since Load limits the operation to emit, query or cancel.
  var doc=ValidateDps(loaded,cert,now);var signed=Sign(doc,cert,r.dpsId);return new PreparedNfse{Url=Base(r)+"/nfse",Body=Json().Serialize(new Dictionary<string,string>{{"dpsXmlGZipB64",GzipBase64(signed)}}),SignedXml=signed};
 }
 internal static async Task<Tuple<int,string>> Http(HttpClient client,HttpMethod method,string url,string body,CancellationToken token){
  using(var request=new HttpRequestMessage(method,url)){
   // The charset parameter is removed so the header reads just application/json; the body bytes
   // are still UTF-8 without a BOM.
   if(body!=null){request.Content=new StringContent(body,Utf8,"application/json");request.Content.Headers.ContentType.CharSet=null;}
   // ResponseHeadersRead lets the body be streamed and cut off at the size cap instead of being
   // buffered whole by HttpClient.
   using(var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token).ConfigureAwait(false)){
    using(var stream=await response.Content.ReadAsStreamAsync().ConfigureAwait(false)){
     var output=new MemoryStream();var buffer=new byte[8192];
     // Throws as soon as the next chunk would pass 2,097,152 bytes; a body of exactly that size is
     // accepted.
     for(;;){var read=await stream.ReadAsync(buffer,0,buffer.Length,token).ConfigureAwait(false);if(read<=0)break;if(output.Length+read>MaximumResponseBytes)throw new DiagnosticException("Resposta acima do limite de 2 MB.");output.Write(buffer,0,read);}
     string decoded;try{decoded=Utf8.GetString(output.ToArray());}catch{throw new DiagnosticException("Resposta da NFS-e com UTF-8 inválido.");}
     // The status code is returned as is, and a non-2xx reply is not treated as an error here.
     return new Tuple<int,string>(((int)response.StatusCode),decoded);
    }
   }
  }
 }
 /// <summary>
 /// Network, cancellation, I/O, decoding and DiagnosticException failures (which include the size
 /// cap and invalid UTF-8) all count as transient.
 /// </summary>
 static bool Transient(Exception ex){return ex is HttpRequestException||ex is OperationCanceledException||ex is IOException||ex is DiagnosticException||ex is System.Text.DecoderFallbackException;}
 /// <summary>
 /// A transport of "response" selects the success message and any other value the inconclusive one.
 /// A query records no signature algorithm because nothing was signed.
 /// </summary>
 internal static string Attest(LoadedNfse loaded,ChainResult chain,X509Certificate2 cert,string transport,int status,string body,int nfseStatus,string nfseBody,int eventStatus,string eventBody,string signedXml){
  var r=loaded.Request;var payload=new NfsePayload{requestId=r.id,nonce=r.nonce,requestSha256=loaded.Sha256,operation=r.operation,dpsId=r.dpsId,environment=r.environment,receivedAt=FiscalCore.Stamp(DateTime.UtcNow),transport=transport,httpStatus=status,responseBody=body??string.Empty,nfseStatus=nfseStatus,nfseBody=nfseBody??string.Empty,eventStatus=eventStatus,eventBody=eventBody??string.Empty,signedXml=signedXml??string.Empty,signatureAlgorithm=r.operation=="query"?string.Empty:SignatureMethod,chain=chain,
   message=transport=="response"?"Resposta recebida do Sistema Nacional NFS-e ("+(r.environment=="production"?"produção":"produção restrita")+"). O ERP confere o resultado.":"Tentativa encerrada sem resposta conclusiva. Consulte a DPS pelo ERP antes de qualquer novo envio."};
  // Base64 turns n bytes into ((n+2)/3)*4 characters. Above 2,600,000 characters the bodies are
  // dropped and transport becomes network-error; for example, 1,950,001 bytes give 2,600,004
  // characters and are trimmed.
  var raw=Utf8.GetBytes(Json().Serialize(payload));if(((raw.Length+2)/3)*4>2600000){payload.transport="network-error";payload.responseBody=string.Empty;payload.nfseBody=string.Empty;payload.eventBody=string.Empty;payload.message="Resposta acima do limite de importação. O conteúdo ficou no diário local; consulte a DPS pelo ERP.";raw=Utf8.GetBytes(Json().Serialize(payload));}
  // The signature is RSA PKCS#1 v1.5 with SHA-256 over exactly the payload bytes that are
  // Base64-encoded in the envelope. The certificate DER travels with it, so the receiver can check
  // the signature.
  using(var key=cert.GetRSAPrivateKey())return Json().Serialize(new ExchangeEnvelope{format=ResponseFormat,payload=Convert.ToBase64String(raw),certificateDer=Convert.ToBase64String(cert.RawData),signatureValue=Convert.ToBase64String(key.SignData(raw,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))});
 }
 public static async Task<string> Execute(LoadedNfse loaded,X509Certificate2 cert,ExchangeJournal journal,CancellationToken token){
  // The chain check runs on the thread pool, and its result is passed on to Transact. The handler
  // presents the certificate as the TLS client certificate, follows no redirects and keeps no
  // cookies, and the client times out a call after 30 seconds.
  var chain=await Task.Run(()=>FiscalCore.CheckChain(cert),token).ConfigureAwait(false);using(var handler=new HttpClientHandler()){handler.AllowAutoRedirect=false;handler.UseCookies=false;handler.ClientCertificates.Add(cert);using(var client=new HttpClient(handler)){client.Timeout=TimeSpan.FromSeconds(30);return await Transact(loaded,cert,chain,journal,null,client,token).ConfigureAwait(false);}}
 }
}
}
