#!/usr/bin/env bash
# Starts RenveRio Security BASE with Mono, with the given arguments (none: the dashboard).
# Builds it, and makes the engine folder MotoreClamAV beside the exe's folder, with links to
# Debian's clamscan and freshclam under the names the engine uses. Without a display it runs under Xvfb.
set -e
cd "$(dirname "$0")"
dotnet build -c Release -nologo -v q >/dev/null
engine=bin/Release/MotoreClamAV
mkdir -p "$engine/database"
ln -sf /usr/bin/clamscan "$engine/clamscan.exe"
ln -sf /usr/bin/freshclam "$engine/freshclam.exe"
exe=bin/Release/net48/RenveRio-Security-BASE.exe
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1280x800x24" mono "$exe" "$@"; fi
exec mono "$exe" "$@"
