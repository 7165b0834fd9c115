#!/usr/bin/env bash
# Stand-in for the smart card and its reader: installs and starts what the card needs (SoftHSM,
# pcscd, pkcs11-tool, openssl; the libdl.so link that Pkcs11Interop looks for) and makes a fresh
# SoftHSM token that serves both PIN types: user PIN, SO PIN as the PUK, RSA keys with CKA_ID 'B'
# (authentication) and '#' (signature), and their certificates issued by the test CA kept here.
# Optional arguments: the token label, the holder's name and personal id (another card beside it).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
label=${1:-"eID authentication signature"}
pin=123456
puk=12345678
subject="/CN=${2:-Anna Andersson}/O=Testbanken AB/serialNumber=${3:-197001011234}/C=SE"  # with OU=<key name>, as the card finds a certificate by subject and issuer
module=/usr/lib/softhsm/libsofthsm2.so

need=()
command -v softhsm2-util >/dev/null || need+=(softhsm2)
command -v pcscd >/dev/null || need+=(pcscd)
command -v pkcs11-tool >/dev/null || need+=(opensc)
command -v openssl >/dev/null || need+=(openssl)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -q >/dev/null
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${need[@]}" libpcsclite1 >/dev/null
fi
lib=/usr/lib/$(uname -m)-linux-gnu
[ -e "$lib/libdl.so" ] || ln -s "$lib/libdl.so.2" "$lib/libdl.so"
pgrep -x pcscd >/dev/null || pcscd

softhsm2-util --delete-token --token "$label" >/dev/null 2>&1 || true
slot=$(softhsm2-util --init-token --free --label "$label" --pin "$pin" --so-pin "$puk" | sed -n 's/.*reassigned to slot //p')
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
for key in 42:authentication:digitalSignature 23:signature:nonRepudiation; do
    IFS=: read -r id name usage <<< "$key"
    openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out "$work/$name.key" 2>/dev/null
    openssl req -new -key "$work/$name.key" -subj "$subject/OU=${name^}" -out "$work/$name.csr"
    printf 'keyUsage=critical,%s\n' "$usage" > "$work/$name.ext"
    openssl x509 -req -in "$work/$name.csr" -CA "$here/ca.crt.pem" -CAkey "$here/ca.key.pem" -set_serial "0x$(openssl rand -hex 8)" \
        -days 730 -extfile "$work/$name.ext" -outform DER -out "$work/$name.der" 2>/dev/null
    softhsm2-util --import "$work/$name.key" --token "$label" --label "$name" --id "$id" --pin "$pin" >/dev/null
    pkcs11-tool --module "$module" --slot "$slot" --login --pin "$pin" --write-object "$work/$name.der" --type cert --id "$id" --label "$name" >/dev/null
done
echo "Card ready: token \"$label\", PIN $pin, PUK $puk"
