#!/usr/bin/env bash
# Stand-in for an installed Outlook with one mail profile, for a run of the wizard: Outlook is the
# host program and is not rebuilt. Writes into Mono's registry what the agent reads of an
# installation (App Paths of OUTLOOK.EXE, the stand-in beside this file; "UseNewOutlook" off) and has the profile helper generate
# the profile of ADDRESS (through the Redemption stand-in) and name its account after it.
#   stubs/Outlook/seed-profile.sh ADDRESS [PROFILE]
set -euo pipefail
address=${1:?usage: $0 ADDRESS [PROFILE]}
profile=${2:-outlook}
root=$(cd "$(dirname "$0")/../.." && pwd)
helper="$root/OutlookAgent/bin/Debug/net48/OutlookAgent32.exe"

value() { # registry-folder name type data
  mkdir -p "$1"
  echo "<values><value name=\"$2\" type=\"$3\">$4</value></values>" > "$1/values.xml"
}
value "/etc/mono/registry/LocalMachine/software/microsoft/windows/currentversion/app paths/outlook.exe" Path string "$root/stubs/Outlook"
value "$HOME/.mono/registry/CurrentUser/software/microsoft/office/16.0/outlook/preferences" UseNewOutlook int 0

mono "$helper" -o "$profile" -a "$address" -u "$address" -i seed -l /tmp/seed-profile.log -d true -wu 1 || echo "profile $profile kept"
mono "$helper" -o "$profile" -a "$address" -u "$address" -i seed -l /tmp/seed-profile.log -wu 1024
