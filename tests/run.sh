#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono and Xvfb inside a network namespace of the backend and
# sign-in stand-ins (stubs/dua-env.sh), with a scratch HOME so that Mono's registry and certificate
# store of the tests stay apart from the user's. They run from their output folder, as the programs do.
# xunit copies no assemblies elsewhere (-noshadow), so Mono finds the stand-in libshell32.so beside them.
set -uo pipefail
cd "$(dirname "$0")/.."
dotnet build DUA.slnx || exit 1
xunit=$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export DUA_NETNS=dua-test DUA_STATE=$(mktemp -d)
testhome=$(mktemp -d)
stubs/dua-env.sh up || exit 1
HOME=$testhome cert-sync --quiet --user "$DUA_STATE/pki/ca.pem" >/dev/null
root=$PWD
(cd tests/bin/Debug/net48 && "$root/stubs/dua-env.sh" exec env HOME="$testhome" PATH="$root/tools:$root/stubs/CScript:$PATH" \
  MONO_IOMAP=all xvfb-run -a mono "$xunit" Tests.dll -noshadow)
rc=$?
stubs/dua-env.sh down
exit $rc
