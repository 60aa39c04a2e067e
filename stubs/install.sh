#!/usr/bin/env bash
# Stand-in for the product's installer: builds the agent into a folder and lays down what the
# installer would: the settings file, pointed at the sample zone in stubs/zone; Resources/UI.zip
# (the web UI templates under /temp/) and Cache/UI.zip (the offline UI) from stubs/ui; and
# Resources/GaldezoAgent.pfx, a self-signed root and the "Agent" certificate it signs, under the
# password that Service.cs opens it with.
# Usage: stubs/install.sh [folder]   (default /tmp/galdezo-agent)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
target=$(mkdir -p "${1:-/tmp/galdezo-agent}" && cd "${1:-/tmp/galdezo-agent}" && pwd)

dotnet build "$here/../src/Galdezo.Agent.csproj" -o "$target" -nologo -v q
mkdir -p "$target/Resources" "$target/Cache"
rm -f "$target/Resources/UI.zip"
(cd "$here/ui" && zip -q "$target/Resources/UI.zip" ./*)
cp "$target/Resources/UI.zip" "$target/Cache/UI.zip"

certs=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -keyout "$certs/root.key" -out "$certs/root.crt" -days 3650 -subj "/CN=Galdezo Agent Root" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout "$certs/agent.key" -out "$certs/agent.csr" -subj "/CN=Agent" 2>/dev/null
printf 'subjectAltName=IP:127.0.0.1,DNS:localhost\n' > "$certs/agent.ext"
openssl x509 -req -in "$certs/agent.csr" -CA "$certs/root.crt" -CAkey "$certs/root.key" -CAcreateserial -out "$certs/agent.crt" -days 3650 -extfile "$certs/agent.ext" 2>/dev/null
openssl pkcs12 -export -inkey "$certs/agent.key" -in "$certs/agent.crt" -certfile "$certs/root.crt" -name Agent -out "$target/Resources/GaldezoAgent.pfx" -passout 'pass:<certificate-password>'
rm -rf "$certs"

# The content hash check is off: the hidden string table keeps ContentFetchTask from comparing hashes (README).
cat > "$target/GaldezoAgent.json" <<JSON
{
  "Agent": {
    "Registration": { "Type": "Automatic" },
    "Deployment": { "Enabled": true, "Context": "Agent", "Start": true, "AutoStart": { "Enabled": true } }
  },
  "Zone": { "Uri": "$here/zone", "Refresh": { "Interval": 60 } },
  "Content": { "Hash": false }
}
JSON
echo "Installed in $target"
