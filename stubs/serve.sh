#!/usr/bin/env bash
# Starts the stand-in fingerprint server (stubs/FingerprintServer) on 127.0.0.1:443 with a new
# self-signed certificate for localhost, trusted on this machine and by Mono, runs the command
# given as arguments, then stops the stand-in and exits with the command's status.
cd "$(dirname "$0")/.." || exit 2
dir=stubs/FingerprintServer
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
  -keyout $dir/localhost.key -out $dir/localhost.crt 2> /dev/null || exit 1
cp $dir/localhost.crt /usr/local/share/ca-certificates/evbezo-stand-in.crt
update-ca-certificates --fresh > /dev/null 2>&1 && cert-sync --quiet /etc/ssl/certs/ca-certificates.crt || exit 1
dotnet build $dir -nologo -v q > /dev/null || exit 1
dotnet $dir/bin/Debug/net10.0/FingerprintServer.dll $dir/localhost.crt $dir/localhost.key &
server=$!
for _ in $(seq 100); do grep -q ':01BB 00000000:0000 0A' /proc/net/tcp && break; sleep 0.2; done
"$@"
status=$?
kill $server
exit $status
