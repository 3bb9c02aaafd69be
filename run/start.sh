#!/bin/bash
# Starts the Dalveren 3 stand-in (stubs/Dalveren3Server) on 127.0.0.1:8093 and the integration service
# (ElbeDor.Integration.Services) under mono-service, with fresh copies of the sample data in the work folder
# /tmp/elbedor-run (the folder the service's App.config names for ConfigFolder and VismaBusinessDataFile).
# Stop: kill "$(cat /tmp/elbedor-run/service.lock)"; kill "$(cat /tmp/elbedor-run/dalveren3-server.pid)"
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
WORK=/tmp/elbedor-run
SERVICE=$ROOT/003_ClientLinkManagerService/bin/Debug/net48/ElbeDor.Integration.Services.exe
SERVER=$ROOT/stubs/Dalveren3Server/bin/Debug/net48/Dalveren3Server.exe

for pidfile in "$WORK/service.lock" "$WORK/dalveren3-server.pid"; do
    if [ -f "$pidfile" ] && kill -0 "$(cat "$pidfile")" 2>/dev/null; then
        echo "Still running from an earlier start (pid $(cat "$pidfile") in $pidfile); stop it first." >&2
        exit 1
    fi
done

dotnet build "$ROOT/003_ClientLinkManagerService/ElbeDor.Integration.Services.csproj" -nologo -v q
dotnet build "$ROOT/stubs/Dalveren3Server/Dalveren3Server.csproj" -nologo -v q

rm -rf "$WORK"
mkdir -p "$WORK/config" "$WORK/eventlog"
cp "$ROOT/stubs/Dalveren3Server/sample-data.json" "$WORK/dalveren3-data.json"
cp "$ROOT/stubs/Visma.BusinessServices/sample-data.json" "$WORK/visma-business-data.json"
cp "$ROOT/run/config/"*.config "$WORK/config/"

mono "$SERVER" 8093 "$WORK/dalveren3-data.json" > "$WORK/dalveren3-server.log" 2>&1 &
echo $! > "$WORK/dalveren3-server.pid"
for i in $(seq 1 50); do
    (exec 3<>/dev/tcp/127.0.0.1/8093) 2>/dev/null && break
    sleep 0.2
done

MONO_EVENTLOG_TYPE="local:$WORK/eventlog" mono-service -d:"$WORK" -l:"$WORK/service.lock" "$SERVICE"

echo "Dalveren 3 stand-in: http://127.0.0.1:8093/ (pid $(cat "$WORK/dalveren3-server.pid")), data $WORK/dalveren3-data.json"
echo "Service started; lock file $WORK/service.lock; event log $WORK/eventlog; Visma Business data $WORK/visma-business-data.json"
