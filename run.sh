#!/bin/sh
# Builds, tests and starts BraroVo Pro off Windows, with the stand-ins of stubs/.
#   ./run.sh test    build everything and run the tests (Xvfb, loopback only); more arguments
#                    go to dotnet test (e.g. --filter StartTests)
#   ./run.sh start   start the school server stand-in and the program beside it
# Run as root on Debian: missing packages are installed with apt-get.
set -e
cd "$(dirname "$0")"
top=$(pwd)
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

need() {
  missing=""
  for p in "$@"; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q 'ok installed' || missing="$missing $p"
  done
  [ -z "$missing" ] && return 0
  apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q $missing
}

setup() {
  need mono-complete xvfb xauth libx11-dev libxss-dev xdotool iproute2 util-linux
  sh stubs/win32/cups.sh >/dev/null
  dotnet build stubs/SchoolServer/SchoolServer.csproj -nologo -v q
}

# Whatever may broadcast (LAN discovery) runs in a network namespace with loopback alone.
isolated() { unshare -n sh -c 'ip link set lo up && exec "$@"' sh "$@"; }

case "$1" in
  test)
    shift
    setup
    dotnet build tests/BraroVo.Tests/BraroVo.Tests.csproj -nologo -v q
    # A fresh home for the program's data; dotnet keeps its own.
    export DOTNET_CLI_HOME="${DOTNET_CLI_HOME:-$HOME}" NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
    export HOME="$(mktemp -d)" SCHOOL_SERVER="$top/stubs/SchoolServer/bin/Debug/net10.0/SchoolServer.dll"
    isolated xvfb-run -a -s "-screen 0 1600x900x24" dotnet test tests/BraroVo.Tests/BraroVo.Tests.csproj --no-build --nologo "$@"
    ;;
  start)
    shift
    setup
    dotnet build src/BraroVo.csproj -nologo -v q
    mkdir -p .run/home
    export HOME="$top/.run/home" MONO_IOMAP=all
    isolated sh -c '
      dotnet stubs/SchoolServer/bin/Debug/net10.0/SchoolServer.dll --port "${SCHOOL_PORT:-18080}" --state .run/school-state.json > .run/server.log 2>&1 &
      server=$!; trap "kill $server" EXIT
      until grep -q "^listening" .run/server.log; do sleep 0.2; kill -0 $server || exit 1; done
      export BRAROVO_DIRECTORY_URL=$(sed -n "s/^listening //p" .run/server.log)
      echo "school server: $BRAROVO_DIRECTORY_URL (admin routes at /admin/...)" >&2
      if [ -n "$DISPLAY" ]; then mono src/bin/Debug/net48/BraroVo.exe "$@"
      else xvfb-run -a -s "-screen 0 1600x900x24" mono src/bin/Debug/net48/BraroVo.exe "$@"; fi' sh "$@"
    ;;
  *) echo "usage: $0 test | start [arguments of the program]" >&2; exit 2 ;;
esac
