#!/usr/bin/env bash
# Builds the example and starts it under Xvfb (or on $DISPLAY, where there is one) with the
# stand-ins it needs: the update-server and report-service stand-in (stubs/server), serving a
# release of the example (the installer stand-in, stubs/installer) and its changelog.
#   example/run.sh update | report | ble | online
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example -nologo -v q > /dev/null
bin=example/bin/Debug/net48
root=$(mktemp -d)
python3 stubs/server/stub_server.py "$root" > "$root/port" &
server=$!
trap 'kill $server; rm -rf "$root"' EXIT
while [ ! -s "$root/port" ]; do sleep 0.1; done
url="http://127.0.0.1:$(head -1 "$root/port")"
mkdir -p "$root/app"
cp "$bin/StubInstaller.exe" "$root/app/Example_Setup.exe"
md5=$(md5sum "$root/app/Example_Setup.exe" | cut -d' ' -f1)
cat > "$root/app/update.json" <<JSON
{ "version": "1.1", "releaseDate": "2026-12-01T12:00:00Z", "md5": "$md5", "mirrors": [ "$url/app/Example_Setup.exe" ] }
JSON
cat > "$root/app/changelog.json" <<JSON
[ { "version": "1.1", "date": "2026-12-01", "text": { "en-US": "The example's new release." } } ]
JSON
run() { if [ -n "${DISPLAY:-}" ]; then mono "$@"; else xvfb-run -a mono "$@"; fi; }
case "${1:-}" in
  update) run "$bin/Example.exe" update "$url/app/update.json" ;;
  report) run "$bin/Example.exe" report "$url/error-report/v1/upload"
          ls "$root/uploads" 2>/dev/null || true ;;
  online) cp "$bin/Example.exe" "$bin/DynaTree_OnlineInstaller.exe"
          run "$bin/DynaTree_OnlineInstaller.exe" "$url/app/" ;;
  *) run "$bin/Example.exe" "$@" ;;
esac
