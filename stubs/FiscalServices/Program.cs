// Stand-in for SEFAZ SVRS homologation (NF-e/NFC-e SOAP) and the NFS-e national API, for running GarsaNix where they can't be
// reached. In-memory state, answers computed from each request, no schema or signature checks. Started by stubs/start.sh:
// dotnet FiscalServices.dll SERVER.pfx (or env FISCAL_STUB_PFX; FISCAL_STUB_PFX_PASSWORD; FISCAL_STUB_PORT, default 443).
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

var cert = X509CertificateLoader.LoadPkcs12FromFile(args.FirstOrDefault() ?? Env("FISCAL_STUB_PFX") ?? throw new ArgumentException("server PFX: argument or FISCAL_STUB_PFX"), Env("FISCAL_STUB_PFX_PASSWORD") ?? "");
var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(Env("FISCAL_STUB_PORT") ?? "443"), l => l.UseHttps(cert)));
var app = builder.Build();
app.Use(async (c, next) => { await next(); Console.WriteLine($"{DateTime.Now:T} {c.Request.Method} {c.Request.Host}{c.Request.Path} {c.Response.StatusCode}"); });

XNamespace S = "http://www.w3.org/2003/05/soap-envelope", N = "http://www.portalfiscal.inf.br/nfe", D = "http://www.sped.fazenda.gov.br/nfse";
const string W = "http://www.portalfiscal.inf.br/nfe/wsdl/", App = "GarsaNix-Stub-1.0", Aut = "Autorizado o uso da NF-e";
var gate = new object(); var Bad = new FormatException(); long counter = 0, nfseCounter = 0; // throw Bad: cStat 225
var notes = new Dictionary<string, Note>(); var inuts = new List<Inut>(); var dpsKeys = new Dictionary<string, string>(); var nfses = new Dictionary<string, Nfse>();
var eventNames = new Dictionary<string, string> { ["110111"] = "Cancelamento", ["110110"] = "Carta de Correcao", ["110112"] = "Cancelamento por substituicao", ["110750"] = "ECONF", ["110751"] = "Cancelamento Conciliacao Financeira" };
var services = new Dictionary<string, (string Svc, Func<XElement, XElement> Run)>(StringComparer.OrdinalIgnoreCase)
{ // path under /ws/ as the callers build it → service and handler
  // Always answers cStat 107, whereas the real status service can also report 108 or 109 when it
  // is paralysed.
  ["NfeStatusServico/NfeStatusServico4.asmx"] = ("NFeStatusServico4", q => Ret("retConsStatServ", "4.00", "107", "Servico em Operacao", E("tMed", "1"))),
  ["NFeAutorizacao/NFeAutorizacao4.asmx"] = ("NFeAutorizacao4", Authorize),
  ["NfeConsulta/NfeConsulta4.asmx"] = ("NFeConsultaProtocolo4", Query),
  ["RecepcaoEvento/RecepcaoEvento4.asmx"] = ("NFeRecepcaoEvento4", Events),
  ["NfeInutilizacao/NfeInutilizacao4.asmx"] = ("NFeInutilizacao4", Inutilize),
};

static string Env(string name) => Environment.GetEnvironmentVariable(name);
string Now() => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(-3)).ToString("yyyy-MM-ddTHH:mm:sszzz");
string NewProt() => "142" + DateTime.UtcNow.ToString("yy") + (++counter).ToString("D10");
static int Mod11(string s) { int sum = 0, w = 2; for (int i = s.Length - 1; i >= 0; i--) { sum += (s[i] - '0') * w; w = w == 9 ? 2 : w + 1; } return sum % 11 < 2 ? 0 : 11 - sum % 11; }
XElement E(string name, params object[] content) => new(N + name, content);
XElement X(XName name, params object[] content) => new(name, content);
XAttribute A(string name, object value) => value == null ? null : new(name, value);
string V(XElement parent, string name) => parent?.Element(N + name)?.Value;
XElement O(string name, string value) => value == null ? null : E(name, value); // optional element
object[] H() => [E("tpAmb", "2"), E("verAplic", App)];
XElement Ret(string name, string ver, string cStat, string motivo, params object[] more) => E(name, A("versao", ver), H(), E("cStat", cStat), E("xMotivo", motivo), E("cUF", "42"), E("dhRecbto", Now()), more);
IResult Soap(XElement body, int status = 200) => Results.Text("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + X(S + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", S.NamespaceName), X(S + "Body", body)).ToString(SaveOptions.DisableFormatting), "application/soap+xml; charset=utf-8", null, status);

app.MapPost("/ws/{*path}", async (HttpContext c, string path) =>
{
  if (!services.TryGetValue(path, out var s)) return Results.NotFound();
  if (c.Request.ContentType?.Split(';')[0].Trim() != "application/soap+xml") return Results.StatusCode(415);
  XElement msg = null; try { msg = XDocument.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync()).Root.Element(S + "Body").Elements().Single(); } catch { }
  if (msg?.Name != XName.Get("nfeDadosMsg", W + s.Svc)) // SOAP 1.2 Fault, HTTP 500
    return Soap(X(S + "Fault", X(S + "Code", X(S + "Value", "soap:Sender")), X(S + "Reason", X(S + "Text", new XAttribute(XNamespace.Xml + "lang", "pt"), $"Esperado Envelope/Body/nfeDadosMsg de {W + s.Svc}"))), 500);
  XElement ret, q = msg.Elements().FirstOrDefault(); var name = q?.Name.LocalName ?? "x"; // consStatServ → retConsStatServ, enviNFe → retEnviNFe...
  lock (gate) try { ret = s.Run(q); } catch { ret = Ret("ret" + char.ToUpper(name[0]) + name[1..], (string)q?.Attribute("versao") ?? "4.00", "225", "Rejeicao: Falha no Schema XML"); }
  return Soap(X(XName.Get("nfeResultMsg", W + s.Svc), ret));
});

XElement ProtNFe(string key, string cStat, string motivo, Note n) => E("protNFe", A("versao", "4.00"), E("infProt", A("Id", n == null ? null : "ID" + n.Prot), H(), E("chNFe", key),
  E("dhRecbto", n?.Dh ?? Now()), O("nProt", n?.Prot), O("digVal", n?.DigVal), E("cStat", cStat), E("xMotivo", motivo)));

XElement Authorize(XElement q) // enviNFe with one NFe, answered synchronously (indSinc 1)
{
  // indSinc is never read, so the protocol comes back at once. The real service answers an indSinc
  // 0 batch with a receipt (cStat 103) to poll later, and it accepts several NFe in such a batch.
  // Here a batch with more than one NFe fails Single and comes back as cStat 225.
  var nfe = q.Name == N + "enviNFe" ? q.Elements(N + "NFe").Single() : throw Bad; var inf = nfe.Element(N + "infNFe");
  var key = Regex.Match((string)inf.Attribute("Id") ?? "", "^NFe([0-9]{44})$").Groups[1].Value; if (key == "") throw Bad;
  notes.TryGetValue(key, out var n); Note made = null;
  var (c, m) = n != null ? ("204", $"Rejeicao: Duplicidade de NF-e [nProt:{n.Prot}][dhAut:{n.Dh}]") : ("100", Aut);
  if (c == "100") notes[key] = made = new Note(NewProt(), Now(), nfe.Descendants().FirstOrDefault(x => x.Name.LocalName == "DigestValue")?.Value);
  return Ret("retEnviNFe", "4.00", "104", "Lote processado", ProtNFe(key, c, m, made));
}

XElement Query(XElement q)
{
  var key = q.Name == N + "consSitNFe" ? V(q, "chNFe") ?? "" : throw Bad;
  if (!notes.TryGetValue(key, out var n)) return Ret("retConsSitNFe", "4.00", "217", "Rejeicao: NF-e nao consta na base de dados da SEFAZ", E("chNFe", key));
  return Ret("retConsSitNFe", "4.00", n.Cancelled ? "101" : "100", n.Cancelled ? "Cancelamento de NF-e homologado" : Aut, E("chNFe", key),
    ProtNFe(key, "100", Aut, n), n.Events.Select(e => e.Proc));
}

XElement Events(XElement q)
{
  var rets = q.Name == N + "envEvento" ? q.Elements(N + "evento").Select(Event).ToList() : throw Bad;
  return rets.Count == 0 ? throw Bad : E("retEnvEvento", A("versao", "1.00"), E("idLote", V(q, "idLote")), H(), E("cOrgao", "42"), E("cStat", "128"), E("xMotivo", "Lote de Evento Processado"), rets);
}

XElement Event(XElement ev) // cancel 110111, CC-e 110110, substitution 110112, ECONF 110750 and its cancel 110751
{
  var i = ev.Element(N + "infEvento"); var det = i?.Element(N + "detEvento");
  string key = V(i, "chNFe") ?? "", tp = V(i, "tpEvento") ?? "", prot = null; int.TryParse(V(i, "nSeqEvento"), out var seq);
  bool cancel = tp is "110111" or "110112"; notes.TryGetValue(key, out var n); Ev target = null;
  var (c, m) = !eventNames.ContainsKey(tp) ? ("491", "Rejeicao: O tpEvento informado invalido")
    : n == null ? ("494", "Rejeicao: Chave de Acesso inexistente")
    : n.Cancelled && !tp.StartsWith("11075") ? ("218", "Rejeicao: NF-e ja esta cancelada na base de dados da SEFAZ")
    : n.Events.Any(e => e.Tp == tp && e.Seq == seq) ? ("573", "Rejeicao: Duplicidade de Evento")
    : cancel && V(det, "nProt") != n.Prot ? ("222", "Rejeicao: Protocolo de Autorizacao de Uso difere do cadastrado")
    : tp == "110751" && (target = n.Events.FirstOrDefault(e => e.Tp == "110750" && !e.Cancelled && e.Prot == V(det, "nProtEvento"))) == null ? ("222", "Rejeicao: Protocolo do evento ECONF nao encontrado ou ja cancelado")
    : ("135", "Evento registrado e vinculado a NF-e");
  if (c == "135") prot = NewProt();
  var ret = E("retEvento", A("versao", "1.00"), E("infEvento", A("Id", prot == null ? null : "ID" + prot), H(), E("cOrgao", V(i, "cOrgao")), E("cStat", c), E("xMotivo", m),
    E("chNFe", key), E("tpEvento", tp), E("xEvento", eventNames.GetValueOrDefault(tp)), E("nSeqEvento", seq), E("dhRegEvento", Now()), O("nProt", prot)));
  if (prot == null) return ret;
  n.Cancelled |= cancel; if (target != null) target.Cancelled = true;
  n.Events.Add(new Ev(tp, seq, prot, E("procEventoNFe", A("versao", "1.00"), new XElement(ev), new XElement(ret))));
  return ret;
}

XElement Inutilize(XElement q) // refused when the range overlaps one inutilized before
{
  var i = q.Name == N + "inutNFe" ? q.Element(N + "infInut") : throw Bad;
  string cnpj = V(i, "CNPJ") ?? throw Bad, mod = V(i, "mod"), ano = V(i, "ano"), prot = null; int serie = int.Parse(V(i, "serie")); long ini = long.Parse(V(i, "nNFIni")), fin = long.Parse(V(i, "nNFFin"));
  var same = inuts.FirstOrDefault(x => x.Cnpj == cnpj && x.Mod == mod && x.Serie == serie && x.Ano == ano && x.Ini <= fin && ini <= x.Fin);
  var (c, m) = same != null ? (same.Ini == ini && same.Fin == fin ? ("563", $"Rejeicao: Ja existe pedido de Inutilizacao com a mesma faixa de inutilizacao [nProt:{same.Prot}]") : ("256", "Rejeicao: Uma NF-e da faixa ja esta inutilizada na Base de dados da SEFAZ"))
    : ("102", "Inutilizacao de numero homologado");
  if (c == "102") inuts.Add(new Inut(cnpj, mod, serie, ano, ini, fin, prot = NewProt()));
  return E("retInutNFe", A("versao", "4.00"), E("infInut", A("Id", prot == null ? null : "ID" + prot), H(), E("cStat", c), E("xMotivo", m), E("cUF", "42"),
    E("ano", ano), E("CNPJ", cnpj), E("mod", mod), E("serie", serie), E("nNFIni", ini), E("nNFFin", fin), E("dhRecbto", Now()), O("nProt", prot)));
}

// NFS-e national API: the same on both hosts, state kept apart; tipoAmbiente 2 on sefin.producaorestrita, 1 on sefin.nfse.gov.br.
string Gz(XElement x) { using var o = new MemoryStream(); using (var z = new GZipStream(o, CompressionLevel.Optimal)) z.Write(Encoding.UTF8.GetBytes(x.ToString(SaveOptions.DisableFormatting))); return Convert.ToBase64String(o.ToArray()); }
async Task<XElement> Unzip(HttpContext c, string field) { var j = await JsonDocument.ParseAsync(c.Request.Body); using var z = new GZipStream(new MemoryStream(Convert.FromBase64String(j.RootElement.GetProperty(field).GetString())), CompressionMode.Decompress); return XElement.Parse(new StreamReader(z).ReadToEnd()); }
string Amb(HttpContext c) => c.Request.Host.Host.StartsWith("sefin.producaorestrita", StringComparison.OrdinalIgnoreCase) ? "2" : "1";
IResult Json(HttpContext c, int status, Dictionary<string, object> body) => Results.Json(new Dictionary<string, object>(body) { ["tipoAmbiente"] = int.Parse(Amb(c)), ["versaoAplicativo"] = App, ["dataHoraProcessamento"] = Now() }, statusCode: status);
IResult Err(HttpContext c, int status, string text) => Json(c, status, new() { ["erros"] = new[] { new { codigo = "E" + status, descricao = text } } });
var sefin = app.MapGroup("/SefinNacional");
sefin.MapPost("/nfse", async (HttpContext c) =>
{
  XElement dps; try { dps = await Unzip(c, "dpsXmlGZipB64"); } catch { return Err(c, 400, "JSON, Base64, GZip ou XML da DPS invalido"); }
  var inf = dps.Element(D + "infDPS"); var id = (string)inf?.Attribute("Id") ?? "";
  if (dps.Name != D + "DPS" || !Regex.IsMatch(id, "^DPS[0-9]{42}$")) return Err(c, 400, "DPS sem infDPS ou com Id invalido");
  var a = Amb(c); if (inf.Element(D + "tpAmb")?.Value != a) return Err(c, 400, "tpAmb da DPS difere do ambiente");
  lock (gate)
  {
    if (dpsKeys.TryGetValue(a + id[3..], out var old)) return Err(c, 409, "DPS ja convertida na NFS-e " + old);
    // chave: municipio(7) ambGer(1) tpInsc(1) inscricao(14) nNFSe(13) AAMM(4) codigo(9) DV(1)
    var n = ++nfseCounter; var body = id[3..10] + "2" + id[10..25] + n.ToString("D13") + DateTime.UtcNow.ToString("yyMM") + Random.Shared.Next(0, 1000000000).ToString("D9");
    var chave = body + Mod11(body); var xml = Gz(X(D + "NFSe", A("versao", "1.01"), X(D + "infNFSe", A("Id", "NFS" + chave), X(D + "nNFSe", n), X(D + "dhProc", Now()), X(D + "ambGer", "2"), X(D + "cStat", "100"), dps)));
    dpsKeys[a + id[3..]] = chave; nfses[a + chave] = new Nfse(xml);
    return Json(c, 201, new() { ["idDps"] = id, ["chaveAcesso"] = chave, ["nfseXmlGZipB64"] = xml, ["alertas"] = Array.Empty<object>() });
  }
});
sefin.MapGet("/dps/{id}", (HttpContext c, string id) => // the callers send the Id without its "DPS" prefix; both are accepted
{
  id = id.StartsWith("DPS") ? id[3..] : id;
  lock (gate) return dpsKeys.TryGetValue(Amb(c) + id, out var chave) ? Json(c, 200, new() { ["idDps"] = "DPS" + id, ["chaveAcesso"] = chave }) : Err(c, 404, "DPS nao encontrada");
});
sefin.MapGet("/nfse/{chave}/{part?}", (HttpContext c, string chave, string part) =>
{
  lock (gate) return !nfses.TryGetValue(Amb(c) + chave, out var n) || part is not (null or "eventos") ? Err(c, 404, "NFS-e nao encontrada")
    : Json(c, 200, part == null ? new() { ["chaveAcesso"] = chave, ["nfseXmlGZipB64"] = n.XmlGz } : new() { ["chaveAcesso"] = chave, ["eventos"] = n.Events.ToArray() });
});
sefin.MapPost("/nfse/{chave}/eventos", async (HttpContext c, string chave) =>
{
  XElement ped; try { ped = await Unzip(c, "pedidoRegistroEventoXmlGZipB64"); } catch { return Err(c, 400, "JSON, Base64, GZip ou XML do pedido de evento invalido"); }
  var inf = ped.Element(D + "infPedReg"); var kind = inf?.Elements().FirstOrDefault(e => e.Name.Namespace == D && Regex.IsMatch(e.Name.LocalName, "^e[0-9]{6}$"));
  if (ped.Name != D + "pedRegEvento" || kind == null) return Err(c, 400, "pedRegEvento sem infPedReg ou sem evento");
  var tp = kind.Name.LocalName[1..]; bool cancel = tp is "101101" or "105102";
  lock (gate)
  {
    if (!nfses.TryGetValue(Amb(c) + chave, out var n)) return Err(c, 404, "NFS-e nao encontrada");
    if (inf.Element(D + "chNFSe")?.Value != chave) return Err(c, 400, "chNFSe do pedido difere da chave do endereco");
    if (cancel && n.Cancelled) return Err(c, 400, "NFS-e ja cancelada");
    var seq = n.Events.Count(e => e.tipoEvento == tp) + 1; var dh = Now();
    var e = new NfseEvent(tp, seq, dh, Gz(X(D + "evento", A("versao", "1.01"), X(D + "infEvento", A("Id", "EVT" + chave + tp + seq.ToString("D3")), X(D + "verAplic", App), X(D + "ambGer", "2"), X(D + "nSeqEvento", seq), X(D + "dhProc", dh), ped))));
    n.Cancelled |= cancel; n.Events.Add(e);
    return Json(c, 201, new() { ["chaveAcesso"] = chave, ["tipoEvento"] = tp, ["numSeqEvento"] = seq, ["eventoXmlGZipB64"] = e.eventoXmlGZipB64 });
  }
});
app.Run();

record Note(string Prot, string Dh, string DigVal) { public bool Cancelled; public List<Ev> Events = []; }
record Ev(string Tp, int Seq, string Prot, XElement Proc) { public bool Cancelled; }
record Inut(string Cnpj, string Mod, int Serie, string Ano, long Ini, long Fin, string Prot);
record Nfse(string XmlGz) { public bool Cancelled; public List<NfseEvent> Events = []; }
record NfseEvent(string tipoEvento, int numSeqEvento, string dataHoraRecebimento, string eventoXmlGZipB64);
