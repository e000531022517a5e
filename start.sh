#!/usr/bin/env bash
# Starts the launcher the way a site runs it: builds if there is no build yet, serves the sample bucket through the stand-in
# (stubs/s3), makes the sample content repository (stubs/make-content-repo.sh), copies the sample site
# to /tmp/launcher-sample/site and runs Launcher.exe there under Mono (and Xvfb when there is no display).
set -e
cd "$(dirname "$0")"
top=$(pwd)
run=/tmp/launcher-sample
bin=$top/Launcher/bin/Debug/net48
[ -f "$bin/Launcher.exe" ] && [ -f velneRex/example/bin/Debug/net48/Updater.exe ] || dotnet build Launcher.slnx -nologo -v q
bash stubs/s3/setup.sh launcher-sample
rm -rf "$run"
mkdir -p "$run"
cp -r sample/site "$run/site"
cp -r sample/bucket "$run/bucket"
mkdir -p "$run/bucket/updater/1.0.0.0"
cp velneRex/example/bin/Debug/net48/{Updater.exe,General.dll,Newtonsoft.Json.dll} "$run/bucket/updater/1.0.0.0/"
bash stubs/make-content-repo.sh sample/content "$run/content.git"
python3 stubs/s3/server.py "$run/bucket" > "$run/bucket.log" 2>&1 &
server=$!
trap 'kill $server' EXIT
cd "$run/site"
export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then
  mono "$bin/Launcher.exe"
else
  xvfb-run -a mono "$bin/Launcher.exe"
fi
