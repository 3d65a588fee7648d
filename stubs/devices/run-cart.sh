#!/usr/bin/env bash
# Runs CartHost with GhostMode off against the device stand-ins: libcontrolcan.so (beside CartHost), the network IO
# module on 127.0.0.1:1502 and the radio remote and battery on ptys in /tmp/cart-devices (cart-params.json).
# Usage: stubs/devices/run-cart.sh [CartHost commands ...]; device settings go to the file $DEVICES_STATE
# (default /tmp/cart-devices/state, re-read when it changes); DEVICES_TIMELINE="SECONDS:KEY=VALUE,... ..." writes them
# at those times after CartHost starts, e.g. DEVICES_TIMELINE="3:estop=1 5:estop=0,reset=1"; DEVICES_ARGS are the
# settings from the start.
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
state="${DEVICES_STATE:-/tmp/cart-devices/state}"
mkdir -p /tmp/cart-devices && : > "$state"
dotnet build "$root/stubs/devices/Devices.csproj" -v q -nologo >/dev/null
dotnet build "$root/stubs/CartHost/CartHost.csproj" -v q -nologo >/dev/null
"$root/stubs/devices/bin/Debug/net10.0/Devices" --pty-dir /tmp/cart-devices --state "$state" ${DEVICES_ARGS:-} &
devices=$!
trap 'kill $devices; wait $devices' EXIT
sleep 1.5
for step in ${DEVICES_TIMELINE:-}; do
  (sleep "${step%%:*}"; echo "${step#*:}" | tr ',' '\n' >> "$state") &
done
"$root/stubs/CartHost/bin/Debug/net10.0/CartHost" --params "$root/stubs/devices/cart-params.json" "$@"
