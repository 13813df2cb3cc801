#!/usr/bin/env bash
# Makes the test A1 (e-CNPJ 11222333000181, password "teste") that passes FiscalCore.CheckCertificate.
set -euo pipefail
cd "$(dirname "$0")"
cat > a1.cnf <<'CNF'
[req]
distinguished_name=dn
prompt=no
[dn]
CN=EMPRESA TESTE LTDA:11222333000181
[ext]
basicConstraints=critical,CA:FALSE
keyUsage=critical,digitalSignature,nonRepudiation,keyEncipherment
extendedKeyUsage=clientAuth,emailProtection
subjectAltName=otherName:2.16.76.1.3.3;PRINTABLESTRING:11222333000181
certificatePolicies=2.16.76.1.2.1.51
CNF
openssl req -x509 -newkey rsa:2048 -nodes -days 7300 -keyout a1.key -out a1.crt -config a1.cnf -extensions ext
openssl pkcs12 -export -in a1.crt -inkey a1.key -out a1.pfx -passout pass:teste -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
rm a1.cnf a1.key
