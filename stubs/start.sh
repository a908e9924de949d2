#!/bin/bash
# Starts the stand-ins (licence, upload, update and NVR servers, camera sources) on 127.0.0.1,
# then the program under Xvfb. Usage: bash stubs/start.sh [xvfb-run options]
here=$(cd "$(dirname "$0")" && pwd)
export MONO_IOMAP=all
bash "$here/cameras.sh"
pids=()
for server in license_server upload_server update_server nvr_server ipcam_server; do
  python3 "$here/$server.py" & pids+=($!)
done
trap 'kill ${pids[*]} 2>/dev/null; pkill -P $$ 2>/dev/null' EXIT
xvfb-run -a -s "-screen 0 1366x900x24" "$@" mono "$here/../src/bin/Debug/net48/PackagingRecorderWin.exe"
