#!/bin/sh
# Starts the panel on this machine with the stand-ins it needs: the broker stand-in (port 5180)
# and a GameStream host stand-in (127.0.0.1:47989/47984, PIN 1234) in the background, Moonlight's
# stand-in on PATH; the Tailscale and native stand-ins sit beside the panel from the build.
# It builds first (quick when nothing changed). panel.json is written when missing.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
bin=bin/Debug/net10.0
dotnet build "$root/Quavimex.slnx" -v q --nologo >/dev/null
data=${XDG_DATA_HOME:-$HOME/.local/share}/Quavimex
mkdir -p "$data"
[ -f "$data/panel.json" ] || printf '{\n  "BrokerUrl": "http://127.0.0.1:5180"\n}\n' > "$data/panel.json"

"$root/stubs/Broker/$bin/quavimex-broker" --data "$root/stubs/Broker/broker.json" --port 5180 --tokens "$data/broker-tokens.json" &
broker=$!
"$root/stubs/GameStreamHost/$bin/GameStreamHost" --pin 1234 --apps "hollow-knight,celeste,stardew,dead-cells" \
    --state "$data/gamestream-host" &
gamestream=$!
trap 'kill $broker $gamestream 2>/dev/null' EXIT
sleep 2
PATH="$root/stubs/moonlight:$PATH" "$root/002_QuavimexPanel/$bin/quavimex-panel" "$@"
