#!/usr/bin/env bash
# Stand-ins for an installed Teams (classic or new), new Outlook and OneDrive, for a run of the
# wizard: these are host programs and are not rebuilt. Each command writes, for the source ADDRESS
# (a user of stubs/backend/data.json, which gives the object and tenant ids), only what the agent
# reads of that installation: Mono's registry (HKCU in ~/.mono/registry, key folders in lowercase
# as Mono keeps them), AppData (~/.config) and LocalAppData (~/.local/share).
#   stubs/seed-apps.sh teams ADDRESS        classic Teams signed in as ADDRESS (Teams.exe: stubs/Teams)
#   stubs/seed-apps.sh new-teams ADDRESS    new Teams (package MSTeams), the chat app in use
#   stubs/seed-apps.sh new-outlook ADDRESS  new Outlook (package Microsoft.OutlookForWindows), in use
#   stubs/seed-apps.sh onedrive ADDRESS     OneDrive (stubs/OneDrive) with ADDRESS's business account,
#                                           Desktop, Documents and Pictures in its sync folder
# Packaged apps are started through the shell (stubs/explorer). On Mono the Windows folder is empty,
# so the agent starts "explorer.exe" from its working folder: new-teams links the shell stand-in
# into the wizard's output folder.
set -euo pipefail
what=${1:?usage: $0 teams|new-teams|new-outlook|onedrive ADDRESS}
address=${2:?usage: $0 teams|new-teams|new-outlook|onedrive ADDRESS}
root=$(cd "$(dirname "$0")/.." && pwd)
appdata=${XDG_CONFIG_HOME:-$HOME/.config}
localappdata=${XDG_DATA_HOME:-$HOME/.local/share}

field() { # NAME: the field of ADDRESS's user in the backend stand-in's data
  node -e 'const [file, address, name] = process.argv.slice(1);
    for (const org of require(file).Organizations)
      for (const user of org.Users)
        if (user.SourceEmail.toLowerCase() === address.toLowerCase()) { console.log(user[name]); process.exit(0); }
    console.error(address + " is not a user of " + file); process.exit(1);' "$root/stubs/backend/data.json" "$address" "$1"
}
oid=$(field SourceUserObjectId)
tid=$(field SourceTenantId)

key() { # KEY [NAME TYPE DATA]...: the HKCU key (with / between names) holding these values
  local dir=$HOME/.mono/registry/CurrentUser/${1,,}
  shift
  mkdir -p "$dir"
  { echo "<values>"; while (( $# )); do echo "<value name=\"$1\" type=\"$2\">$3</value>"; shift 3; done; echo "</values>"; } > "$dir/values.xml"
}
package() { # FULLNAME: a package registered for the user
  key "software/classes/local settings/software/microsoft/windows/currentversion/appmodel/repository/packages/$1"
}
signed_in() { # the source account as the packaged apps keep it, and their identity cache
  mkdir -p "$localappdata/Microsoft/OneAuth/accounts" "$localappdata/Microsoft/IdentityCache"
  printf '{\n  "account_type": "AAD",\n  "email": "%s",\n  "id": "%s",\n  "login_name": "%s",\n  "realm": "%s",\n  "sovereignty2": "Global"\n}\n' \
    "$address" "$oid" "$address" "$tid" > "$localappdata/Microsoft/OneAuth/accounts/$oid"
  echo "$address" > "$localappdata/Microsoft/IdentityCache/$oid"
}

case $what in
  teams)
    key software/microsoft/office/teams HomeUserUpn string "$address" LoggedInOnce int 1
    mkdir -p "$localappdata/Microsoft/Teams/current"
    cp "$root/stubs/Teams/bin/Debug/net48/Teams.exe" "$localappdata/Microsoft/Teams/current/Teams.exe"
    teams=$appdata/Microsoft/Teams
    mkdir -p "$teams"
    printf '{"userUpn":"%s","userOid":"%s","userTid":"%s"}\n' "$address" "$oid" "$tid" > "$teams/desktop-config.json"
    printf '{"cachedUpnDomain":"%s","userUpn":"%s","homeUserUpn":"%s"}\n' "${address#*@}" "$address" "$address" > "$teams/storage.json"
    tail -n +2 "$root/OutlookAgentLib/TeamsFilesAndFoldersToRemove.csv" | tr -d '\r' | while IFS=, read -r name folder; do
      if [[ $folder == *1* ]]; then mkdir -p "$teams/$name" && echo "$address" > "$teams/$name/data"; else echo "$address" > "$teams/$name"; fi
    done
    ;;
  new-teams)
    package MSTeams_24000.1.0.0_x64__8wekyb3d8bbwe
    key "software/im providers" DefaultIMApp string MSTeams
    signed_in
    mkdir -p "$localappdata/Packages/MSTeams_8wekyb3d8bbwe/LocalCache" "$localappdata/Publishers/8wekyb3d8bbwe/TeamsSharedConfig"
    echo "$address" > "$localappdata/Packages/MSTeams_8wekyb3d8bbwe/LocalCache/user"
    printf '{"userUpn":"%s"}\n' "$address" > "$localappdata/Publishers/8wekyb3d8bbwe/TeamsSharedConfig/tma_settings.json"
    ln -sf "$root/stubs/explorer/explorer.exe" "$root/OutlookAgent/bin/Debug/net48/explorer.exe"
    ;;
  new-outlook)
    package Microsoft.OutlookForWindows_1.2024.0.0_x64__8wekyb3d8bbwe
    key software/microsoft/office/16.0/outlook/preferences UseNewOutlook int 1
    signed_in
    mkdir -p "$localappdata/Microsoft/Olk" "$localappdata/Temp"
    echo "$address" > "$localappdata/Microsoft/Olk/$oid"
    ;;
  onedrive)
    folder="$HOME/OneDrive - ${address#*@}"
    mkdir -p "$folder"
    echo "$address" > "$folder/Notes.txt"
    key software/microsoft/onedrive OneDriveTrigger string "$root/stubs/OneDrive/OneDrive.exe"
    key software/microsoft/onedrive/accounts/business1 UserEmail string "$address" cid string "$oid" UserFolder string "$folder"
    # Desktop, Documents and Pictures inside the sync folder, as its folder backup leaves them: in
    # user-dirs.dirs (where stubs/shell32 keeps known folders) and, for Documents and Pictures,
    # under the client's own value names in User Shell Folders.
    mkdir -p "$appdata" && touch "$appdata/user-dirs.dirs"
    sed -i '/^XDG_\(DESKTOP\|DOCUMENTS\|PICTURES\)_DIR=/d' "$appdata/user-dirs.dirs"
    for name in Desktop Documents Pictures; do
      mkdir -p "$folder/$name"
      echo "XDG_${name^^}_DIR=\"\$HOME/${folder#"$HOME/"}/$name\"" >> "$appdata/user-dirs.dirs"
    done
    key "software/microsoft/windows/currentversion/explorer/user shell folders" \
      "{F42EE2D3-909F-4907-8871-4C22FC0BF756}" string "$folder/Documents" "{0DDD015D-B06C-45D5-8C4C-F59713854639}" string "$folder/Pictures"
    ;;
  *) echo "usage: $0 teams|new-teams|new-outlook|onedrive ADDRESS" >&2; exit 1 ;;
esac
