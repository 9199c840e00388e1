#!/usr/bin/env bash
# The start: builds TormeVia and the stand-ins, lays out the sample machine (sample.sh) in a new folder,
# serves its download site on loopback, and runs TormeVia.exe [ProductCode] on it as a user does.
set -eu
root=$(cd "$(dirname "$0")/.." && pwd)
bin="$root/stubs/bin"
for project in src stubs/msiexec stubs/setup; do
	dotnet build -nologo -v q -o "$bin" "$root/$project"
done
dir=$(mktemp -d /tmp/tormevia-sample.XXXXXX)
bash "$root/stubs/sample.sh" "$dir" "$bin"

port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
python3 -m http.server --bind 127.0.0.1 --directory "$dir/site" "$port" >"$dir/site.log" 2>&1 &
server=$!
trap 'kill $server' EXIT
until python3 -c "import urllib.request; urllib.request.urlopen('http://127.0.0.1:$port/')" 2>/dev/null; do sleep 0.2; done

set +e
(cd "$dir/work" && MONO_REGISTRY_PATH="$dir/reg" TMPDIR="$dir/tmp" windir="$dir/windows" \
	TORMEVIA_URL="http://127.0.0.1:$port/Financial_Accounting/" mono "$bin/TormeVia.exe" "$@")
code=$?
echo "TormeVia exit code: $code"
echo "Log: $dir/tmp/TormeVia.log"
echo "Registry (MONO_REGISTRY_PATH): $dir/reg"
echo "Restored package: $dir/Installer"
exit $code
