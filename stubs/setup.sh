#!/usr/bin/env bash
# Makes the stand-ins in stubs/ reachable at the addresses that the library names. Run as root; safe to run again.
# Maps each host to its own loopback address, makes one self-signed CA certificate for the stand-ins' HTTPS
# and trusts it, and makes the VaultAuth client certificate that the library's TLS login reads on Linux.
set -euo pipefail
hosts=(127.0.0.2=vault.onprem.example 127.0.0.3=do.vault.example 127.0.0.4=hq.vault.example
       127.0.0.5=keyvault.example 127.0.0.6=login.example)
for pair in "${hosts[@]}"; do
    grep -qE "[[:space:]]${pair#*=}\$" /etc/hosts || echo "${pair%%=*} ${pair#*=}" >> /etc/hosts
done

crt=/usr/local/share/ca-certificates/vaultconnector-standin.crt
key=/etc/ssl/private/vaultconnector-standin.key
if [ ! -f "$crt" ]; then
    names=$(printf 'DNS:%s,' "${hosts[@]#*=}")
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=VaultConnector stand-in CA" \
        -addext "subjectAltName=${names%,}" -keyout "$key" -out "$crt" 2>/dev/null
    update-ca-certificates >/dev/null
fi

mkdir -p /belratia/ssl
if [ ! -f /belratia/ssl/VaultAuth.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=VaultAuth" \
        -keyout /belratia/ssl/VaultAuth.key -out /belratia/ssl/VaultAuth.crt 2>/dev/null
fi
