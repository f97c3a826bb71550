#!/usr/bin/env bash
# Sets this machine up for the Entra ID installer's stand-ins (run as root; safe to run again):
# - az on PATH: stubs/az/az, the Azure CLI's stand-in;
# - the hostnames the code names mapped to loopback in /etc/hosts: the central host (ch001.techid.example)
#   to 127.0.0.1, Microsoft Graph and Azure Resource Manager to 127.0.0.2;
# - a locally made CA and a server certificate for those names, in $AZURE_STUB_STATE/tls (default
#   /tmp/azure-stub/tls), with the CA trusted by the system store.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${AZURE_STUB_STATE:-/tmp/azure-stub}
tls=$state/tls
mkdir -p "$tls"

ln -sf "$here/az/az" /usr/local/bin/az

grep -q "ch001.techid.example" /etc/hosts || echo "127.0.0.1 ch001.techid.example" >> /etc/hosts
grep -q "graph.microsoft.com" /etc/hosts || \
  echo "127.0.0.2 graph.microsoft.com graph.microsoft.us management.azure.com management.usgovcloudapi.net" >> /etc/hosts

if [ ! -f "$tls/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Security stand-in CA" \
    -keyout "$tls/ca.key" -out "$tls/ca.pem" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=ch001.techid.example" -keyout "$tls/key.pem" -out "$tls/server.csr" 2>/dev/null
  printf "subjectAltName=DNS:ch001.techid.example,DNS:graph.microsoft.com,DNS:graph.microsoft.us,DNS:management.azure.com,DNS:management.usgovcloudapi.net\nextendedKeyUsage=serverAuth\n" > "$tls/ext.cnf"
  openssl x509 -req -in "$tls/server.csr" -CA "$tls/ca.pem" -CAkey "$tls/ca.key" -CAcreateserial -days 30 \
    -extfile "$tls/ext.cnf" -out "$tls/cert.pem" 2>/dev/null
fi
cp "$tls/ca.pem" /usr/local/share/ca-certificates/security-stand-in-ca.crt
update-ca-certificates >/dev/null 2>&1
echo "stand-ins set up: az on PATH, hosts mapped, certificate in $tls"
