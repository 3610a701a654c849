#!/usr/bin/env bash
# Builds launcherUpdate, lays out a run folder, starts the stub update server of stubs/ with the
# settings pointed at it, and starts launcherUpdate.exe from the run folder under Mono.
# Usage: ./start.sh [--no-build] [--keep] [--release 1|2] [--version FILE] [program arguments...]
#   --keep       install over the run folder that is there (the update job) instead of a fresh one
#   --release N  the release JSON that the server gives: stubs/data/releaseN.json (default 1)
#   --version F  the version.json that the server gives: stubs/data/F (default version.json;
#                version-newer.json names another version, for the self-update)
# Environment: WORK, the folder for www/ (what the server serves), run/ (the run folder) and
# server.log (default ./out); PORT, the server's port on 127.0.0.1 (default 8731).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
work=${WORK:-$here/out}
port=${PORT:-8731}
build=1 keep=0 release=1 version=version.json
while [ $# -gt 0 ]; do
  case "$1" in
    --no-build) build=0 ;;
    --keep) keep=1 ;;
    --release) release=$2; shift ;;
    --version) version=$2; shift ;;
    *) break ;;
  esac
  shift
done
if [ $build = 1 ]; then dotnet build "$here/launcherUpdate.slnx" -nologo -v q; fi

app=$here/src/bin/Debug/net48
standIn=$here/stubs/LauncherStandIn/bin/Debug/net48/g_launcher.exe
base=http://127.0.0.1:$port

rm -rf "$work/www"
mkdir -p "$work/www/update"
cp -r "$here/stubs/data/files" "$work/www/"
cp "$standIn" "$work/www/files/g_launcher.exe"
cp "$standIn" "$work/www/update/launcherUpdateInstaller.exe"
cp "$here/stubs/data/$version" "$work/www/update/version.json"
sed -e "s#@BASE@#$base#g" -e "s#@LAUNCHER_SIZE@#$(stat -c %s "$standIn")#g" \
  "$here/stubs/data/release$release.json" > "$work/www/release.json"

if [ $keep = 0 ]; then rm -rf "$work/run"; fi
mkdir -p "$work/run"
cp "$app"/*.exe "$app"/*.dll "$work/run/"
sed "s#<appSettings>#<appSettings>\
<add key=\"launcherUrl\" value=\"$base/release.json\" />\
<add key=\"launcherUpdateUrl\" value=\"$base/update/\" />\
<add key=\"launcherInfoUrl\" value=\"$base/unilogin/launcherinfo.php\" />#" \
  "$app/launcherUpdate.exe.config" > "$work/run/launcherUpdate.exe.config"

mono "$here/stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe" "$work/www" "$port" "$work/server.log" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
for _ in $(seq 100); do
  if (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null; then break; fi
  sleep 0.1
done

cd "$work/run"
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
  mono launcherUpdate.exe "$@"
else
  xvfb-run -a mono launcherUpdate.exe "$@"
fi
