#!/usr/bin/env bash
# Runs the example against the stand-in servers in stubs/server.py instead of OpenAI, Perplexity, Ollama and Azure Speech.
# usage: bash stubs/run.sh "<prompt>" [script.txt]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
cd "$root"

missing=()
for tool in espeak-ng sox openssl; do command -v "$tool" >/dev/null || missing+=("$tool"); done
if [ ${#missing[@]} -gt 0 ]; then
    sudo=$([ "$(id -u)" -eq 0 ] || echo sudo)
    $sudo apt-get update -qq && DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# Build first, so that NuGet never goes through the stand-in.
dotnet build example/LlmHelper.Example.csproj -nologo -v quiet

state=$(mktemp -d)
mkdir -p example-output
python3 stubs/server.py "$state" 2>example-output/stand-in.log &
server=$!
trap 'kill "$server" 2>/dev/null; rm -rf "$state"' EXIT
for _ in $(seq 100); do [ -f "$state/port" ] || sleep 0.1; done
port=$(cat "$state/port")

export HTTPS_PROXY="http://127.0.0.1:$port" NO_PROXY="localhost,127.0.0.1" SSL_CERT_FILE="$state/ca.pem"
export OLLAMA_URL="http://127.0.0.1:$port"
export OPENAI_API_KEY=stand-in-openai PERPLEXITY_API_KEY=stand-in-perplexity
export AZURE_SPEECH_KEY=stand-in-azure AZURE_SPEECH_REGION=westeurope
# The example's database goes into its output folder, not the user's own settings folder.
export XDG_CONFIG_HOME="$root/example-output"
dotnet example/bin/Debug/net10.0/LlmHelper.Example.dll "$@"
