#!/usr/bin/env bash
# Runs CartHost with GhostMode off against the device stand-ins: libcontrolcan.so (beside CartHost), the network IO
# module on a free port of 127.0.0.1 and the radio remote and battery on ptys in a folder of this run,
# /tmp/cart-devices.XXXXXX, removed at the end; the params (cart-params.json or --params FILE) are copied there with
# /tmp/cart-devices and NetworkIoPort pointed at them, so runs at once don't clash.
# Usage: stubs/devices/run-cart.sh [CartHost commands ...]; device settings go to the file $DEVICES_STATE (default:
# state in that folder, re-read when it changes); DEVICES_TIMELINE="SECONDS:KEY=VALUE,... ..." writes them
# at those times after CartHost starts, e.g. DEVICES_TIMELINE="3:estop=1 5:estop=0,reset=1"; DEVICES_ARGS are the
# settings from the start.
set -euo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
run="$(mktemp -d /tmp/cart-devices.XXXXXX)"
params="$root/stubs/devices/cart-params.json"
for ((i = 1; i < $#; i++)); do if [ "${!i}" = --params ]; then j=$((i + 1)); params="${!j}"; fi; done
port="$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')"
sed -e "s|/tmp/cart-devices|$run|g" -e "s|\"NetworkIoPort\": *[0-9]*|\"NetworkIoPort\": $port|" "$params" > "$run/params.json"
state="${DEVICES_STATE:-$run/state}"
: > "$state"
dotnet build "$root/stubs/devices/Devices.csproj" -v q -nologo >/dev/null
dotnet build "$root/stubs/CartHost/CartHost.csproj" -v q -nologo >/dev/null
"$root/stubs/devices/bin/Debug/net10.0/Devices" --netio-port "$port" --pty-dir "$run" --state "$state" ${DEVICES_ARGS:-} &
devices=$!
trap 'rm -rf "$run"; kill $devices; wait $devices' EXIT
sleep 1.5
for step in ${DEVICES_TIMELINE:-}; do
  (sleep "${step%%:*}"; echo "${step#*:}" | tr ',' '\n' >> "$state") &
done
"$root/stubs/CartHost/bin/Debug/net10.0/CartHost" "$@" --params "$run/params.json"
