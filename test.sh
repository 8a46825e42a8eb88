#!/usr/bin/env bash
# Installs what is missing (Mono and Xvfb from Debian's packages, PowerShell 7 for the Windows
# stand-in), builds CyveBex and its tests, and runs the tests under Xvfb with stubs/ on PATH.
set -euo pipefail
cd "$(dirname "$0")"

sudo=""
[ "$(id -u)" = 0 ] || sudo=sudo
if ! dpkg -s mono-devel xvfb xauth >/dev/null 2>&1; then
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq mono-devel xvfb xauth >/dev/null
fi
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools

dotnet build tests/CyveBex.Tests -c Release -nologo -v quiet
packages="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
log="$(mktemp)"
trap 'rm -f "$log"' EXIT
PATH="$PWD/stubs:$PATH" xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
  tests/CyveBex.Tests/bin/Release/net48/CyveBex.Tests.dll -noshadow | tee "$log"

summary="$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log")"
read -r total errors failed skipped <<< "$(echo "$summary" | tr -dc '0-9 ' | tr -s ' ')"
echo "tests: $((total - errors - failed - skipped)) passed, $((errors + failed)) failed, $skipped skipped"
