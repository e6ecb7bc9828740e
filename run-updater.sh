#!/usr/bin/env bash
# Starts the updater as its user would: a throwaway install of PrintScreen at version 1.0.0 with the updater in
# its Update folder, and the update server stand-in (stubs/UpdateServer) offering version 1.1.0, a zip of
# PrintScreen's build output. Usage: ./run-updater.sh [version_num] [force_update]
set -euo pipefail
cd "$(dirname "$0")"
dotnet build PrintScreen.slnx -nologo -v q
work=$(mktemp -d)
mkdir -p "$work/install/Update" "$work/release/release"
cp -r PrintScreen/bin/Debug/net48/. "$work/install/"
cp -r DRARELOR.CPF.Update/bin/Debug/net48/. "$work/install/Update/"
(cd PrintScreen/bin/Debug/net48 && python3 -m zipfile -c "$work/release/release/PrintScreen.zip" *)
printf '{"version_num":"%s","update_explain":"新版本说明","force_update":%s,"revision_id":2}' "${1:-1.1.0}" "${2:-false}" > "$work/release/release/version.json"
mono stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe 18080 "$work/release" &
trap 'kill $!' EXIT
echo "install: $work/install"
cd "$work/install/Update" && mono DRARELOR.CPF.Update.exe
