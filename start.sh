#!/usr/bin/env bash
# 启动 淘米汁 with the stand-ins of stubs/: the update server (on 127.0.0.1, reached through http_proxy),
# updater.exe beside the program, regedit.exe on PATH, and a copy of the sample registry.
# The program runs from $PRISALIA_RUN (default /tmp/prisalia-run), where update.cfg and the registry copy
# are kept between starts; remove that folder to start afresh. UPDATE_PORT sets the server's port (8765).
set -e
repo=$(cd "$(dirname "$0")" && pwd)
run=${PRISALIA_RUN:-/tmp/prisalia-run}
port=${UPDATE_PORT:-8765}

dotnet build "$repo/src/prisalia.csproj" -c Release -nologo -v q
mkdir -p "$run/home"
cp "$repo/src/bin/Release/net48/prisalia.exe" "$repo/stubs/updater.exe" "$run/"
[ -d "$run/registry" ] || cp -r "$repo/stubs/registry" "$run/registry"

HOME="$run/home" python3 "$repo/stubs/update_server.py" "$port" &
server=$!
trap 'kill $server 2>/dev/null || true' EXIT
until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do kill -0 $server; sleep 0.2; done

cd "$run"
PATH="$repo/stubs:$PATH" HOME="$run/home" MONO_REGISTRY_PATH="$run/registry" \
    http_proxy="http://127.0.0.1:$port" mono prisalia.exe
