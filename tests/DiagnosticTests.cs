/*
 * Checks FiscalCore diagnostics. Check reports the service as not requested when no certificate is
 * given, or when the certificate's CNPJ root differs from the company's. ParseResponse accepts a
 * status answer with cUF 42 and cStat 107, and refuses cUF 43, cStat 1070 and a SOAP fault.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GarsaNix.Tests
{
    public class DiagnosticTests
    {
        [Fact]
        public async Task CheckBlocksWithoutACertificateOrForAnotherRoot()
        {
            // Evaluate(null) gives a result with no certificate: the service is not requested and
            // the chain carries exactly one issue.
            var empty = await FiscalCore.Check(Support.Cnpj, HomologationCertificateValidator.Evaluate(null), CancellationToken.None);
            Assert.Equal("not-requested", empty.serviceResult.status); Assert.Equal("invalid", empty.chain.status); Assert.Single(empty.chain.issues);
            using (var cert = Support.A1())
            {
                // For another company's CNPJ, the result still shows the certificate's own CNPJ,
                // and the only issue is the differing root.
                var other = await FiscalCore.Check("11444777000161", HomologationCertificateValidator.Evaluate(cert), CancellationToken.None);
                Assert.Equal("not-requested", other.serviceResult.status); Assert.Equal(Support.Cnpj, other.certificate.cnpj);
                Assert.Equal(new[] { "A raiz do CNPJ do certificado difere da empresa." }, other.chain.issues);
                Assert.Contains("\"serviceResult\":{\"status\":\"not-requested\"", FiscalCore.Serialize(other));
            }
        }

        /// <summary>
        /// Wraps a body in a SOAP 1.2 envelope, the shape ParseResponse reads.
        /// </summary>
        static string Status(string body) { return "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>" + body + "</soap:Body></soap:Envelope>"; }
        static string Ret(string uf, string cStat) { return "<nfeResultMsg xmlns=\"" + FiscalCore.Ws + "\"><retConsStatServ xmlns=\"http://www.portalfiscal.inf.br/nfe\" versao=\"4.00\"><tpAmb>2</tpAmb><cStat>" + cStat + "</cStat><xMotivo>Servico em Operacao</xMotivo><cUF>" + uf + "</cUF></retConsStatServ></nfeResultMsg>"; }

        [Fact]
        public void ParseResponseAcceptsOnlySantaCatarinaAnswers()
        {
            // Changing only the cUF to 43, or only the cStat to 1070, or answering with a fault,
            // makes ParseResponse throw DiagnosticException.
            Assert.Equal("107", FiscalCore.ParseResponse(Status(Ret("42", "107")), DateTime.UtcNow).cStat);
            Assert.Throws<DiagnosticException>(() => FiscalCore.ParseResponse(Status(Ret("43", "107")), DateTime.UtcNow));
            Assert.Throws<DiagnosticException>(() => FiscalCore.ParseResponse(Status(Ret("42", "1070")), DateTime.UtcNow));
            Assert.Throws<DiagnosticException>(() => FiscalCore.ParseResponse(Status("<soap:Fault><soap:Reason>Erro</soap:Reason></soap:Fault>"), DateTime.UtcNow));
        }
    }
}
