#!/usr/bin/env bash
# Stand-in for the store's e-CNPJ certificate and its issuing authority: makes (once) a test CA
# "CN=AC TESTE BLOCO X, O=ICP-Brasil, C=BR", an e-CNPJ certificate for the branch
# "CN=LOJA CENTRO LTDA:11222333000181, OU=Teste, O=ICP-Brasil, C=BR" (PFX password 1234) and a CRL,
# and installs them in Mono's certificate stores of the current user, so that the certificate is
# found in My and counted valid. Safe to run twice.
set -euo pipefail
DIR="${BLOCOX_CERT_DIR:-/var/tmp/blocox-cert}"
SENHA=1234
mkdir -p "$DIR"
cd "$DIR"

if [ ! -f loja.pfx ] || [ ! -f ac.crl ] || ! openssl x509 -checkend 86400 -noout -in loja.pem >/dev/null 2>&1; then
  rm -rf ca && mkdir -p ca && touch ca/index.txt && echo 1000 > ca/serial
  cat > ca.cnf <<'CNF'
[ ca ]
default_ca = ac
[ ac ]
dir = ca
database = ca/index.txt
serial = ca/serial
new_certs_dir = ca
certificate = ac.pem
private_key = ac.key
default_md = sha256
default_crl_days = 730
policy = livre
unique_subject = no
copy_extensions = none
crl_extensions = ext_crl
[ livre ]
countryName = optional
organizationName = optional
organizationalUnitName = optional
commonName = supplied
[ ext_ac ]
basicConstraints = critical, CA:true
keyUsage = critical, keyCertSign, cRLSign
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid:always
[ ext_loja ]
basicConstraints = critical, CA:false
keyUsage = critical, digitalSignature, nonRepudiation, keyEncipherment
extendedKeyUsage = clientAuth, emailProtection
subjectKeyIdentifier = hash
authorityKeyIdentifier = keyid:always
[ ext_crl ]
authorityKeyIdentifier = keyid:always
CNF
  ontem=$(date -u -d yesterday +%Y%m%d%H%M%SZ)
  fim=$(date -u -d "yesterday + 2 years" +%Y%m%d%H%M%SZ)
  fim_ac=$(date -u -d "yesterday + 10 years" +%Y%m%d%H%M%SZ)
  # The subjects are written from C down to CN, so they read "CN=..., O=..., C=BR" as .NET shows them.
  openssl req -new -newkey rsa:2048 -nodes -keyout ac.key -out ac.csr -subj "/C=BR/O=ICP-Brasil/CN=AC TESTE BLOCO X" 2>/dev/null
  openssl ca -batch -config ca.cnf -selfsign -keyfile ac.key -in ac.csr -out ac.pem -notext \
    -startdate "$ontem" -enddate "$fim_ac" -extensions ext_ac 2>/dev/null
  openssl req -new -newkey rsa:2048 -nodes -keyout loja.key -out loja.csr \
    -subj "/C=BR/O=ICP-Brasil/OU=Teste/CN=LOJA CENTRO LTDA:11222333000181" 2>/dev/null
  openssl ca -batch -config ca.cnf -in loja.csr -out loja.pem -notext \
    -startdate "$ontem" -enddate "$fim" -extensions ext_loja 2>/dev/null
  openssl ca -batch -config ca.cnf -gencrl -out ac.crl.pem 2>/dev/null
  openssl crl -in ac.crl.pem -outform DER -out ac.crl
  openssl x509 -in ac.pem -outform DER -out ac.cer
  openssl x509 -in loja.pem -outform DER -out loja.cer
  # Mono reads only the older PKCS#12 encryption.
  openssl pkcs12 -export -in loja.pem -inkey loja.key -name "LOJA CENTRO LTDA" -passout pass:$SENHA \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out loja.pfx
  rm -f ac.csr loja.csr
  echo "Certificados de teste criados em $DIR"
fi

# Mono's stores for the current user (and an empty machine My, which the program also opens).
# Mono names each stored file after the certificate's key identifier or the CRL's hash, so adding
# the same ones again replaces them; a pair made anew replaces the earlier one.
MONO="$HOME/.config/.mono/certs"
for f in "$MONO"/{My,CA,Trust}/*.cer "$MONO"/CA/*.crl; do
  [ -f "$f" ] || continue
  case "$f" in *.crl) quem=$(openssl crl -inform DER -in "$f" -noout -issuer 2>/dev/null || true) ;;
               *) quem=$(openssl x509 -inform DER -in "$f" -noout -subject -issuer 2>/dev/null || true) ;; esac
  if grep -q "AC TESTE BLOCO X" <<<"$quem" && ! cmp -s "$f" ac.cer && ! cmp -s "$f" loja.cer && ! cmp -s "$f" ac.crl; then
    rm -f "$f"
  fi
done
certmgr -add -c Trust ac.cer >/dev/null
certmgr -add -c CA ac.cer >/dev/null
certmgr -add -crl CA ac.crl >/dev/null
certmgr -add -c -p "$SENHA" My loja.pfx >/dev/null
NOVOS="$HOME/.config/.mono/new-certs/Trust"
mkdir -p "$NOVOS"
cp ac.pem "$NOVOS/$(openssl x509 -in ac.pem -noout -subject_hash).0"
mkdir -p /usr/share/.mono/certs/My
echo "Certificado e-CNPJ de teste instalado (CurrentUser/My, senha do PFX $SENHA; AC em Trust e CA; LCR em CA)"
