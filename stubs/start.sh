#!/usr/bin/env bash
# Starts the launcher against the stand-in update server: builds when needed, publishes a
# stand-in release (a few MiB client, the stand-in Java runtime) into a temporary folder, serves
# it on a free loopback port and runs the launcher with its arguments passed on.
set -u
top=$(cd "$(dirname "$0")/.." && pwd)
launcher=$top/src/bin/Debug/net48/CyvaLio.exe
server=$top/stubs/UpdateServer/bin/Debug/net48/UpdateServer.exe
javaw=$top/stubs/javaw/bin/Debug/net48/javaw.exe
# Builds PROJECT when its OUTPUT is missing or older than a source or project file.
build() {
  if [ ! -f "$2" ] || [ -n "$(find "$top/$1" -name '*.cs*' -newer "$2" -not -path '*/obj/*')" ]; then
    dotnet build "$top/$1" -nologo -v q -clp:NoSummary >&2 || exit 1
  fi
}
build src "$launcher"; build stubs/UpdateServer "$server"; build stubs/javaw "$javaw"

work=$(mktemp -d)
trap 'kill $serving 2>/dev/null; rm -rf "$work"' EXIT
mkdir -p "$work/runtime/bin" "$work/release"
cp "$javaw" "$work/runtime/bin/javaw.exe"
head -c 3000000 /dev/urandom > "$work/client.jar"
echo "stand-in cache manifest $(date +%s)" > "$work/cache.manifest"
mono "$server" publish "$work/client.jar" "$work/runtime" "$work/cache.manifest" "$work/release" || exit 1

port=$((20000 + RANDOM % 20000))
while (: < "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$((20000 + RANDOM % 20000)); done
mono "$server" serve "$work/release" "$port" & serving=$!
until (: < "/dev/tcp/127.0.0.1/$port") 2>/dev/null; do kill -0 $serving 2>/dev/null || exit 1; sleep 0.2; done

CYVALIO_UPDATE_ORIGIN="http://127.0.0.1:$port/" mono "$launcher" "$@"
