#!/usr/bin/env bash
# Installs the built Setup.exe under Mono into a temporary folder, checks the files, then uninstalls; then the wizard under Xvfb, driven by xdotool.
# Usage: tests/setup/test-setup.sh [path/to/Setup.exe]   (default: the one dotnet build made)
set -uo pipefail
root="$(cd "$(dirname "$0")/../.." && pwd)"
setup="${1:-$(ls -t "$root"/003_part/src/bin/*/net48/Setup.exe | head -1)}"
export MONO_IOMAP=all
dir="$(mktemp -d)/SYVANIX SecureKey"
errors=()
check() { "$@" > /dev/null 2>&1 || errors+=("$*"); }

check mono "$setup" /s --install-dir "$dir" --no-shortcuts
manifest="$dir/install-manifest.txt"
for f in 'SYVANIX-SecureKey.exe' 'SYVANIX-SecureKey.dll' 'securekey-mcp\securekey-mcp.dll' 'Uninstall.exe'; do
    check grep -qxF "$f" "$manifest"
done
while IFS= read -r f; do check test -f "$dir/${f//\\//}"; done < "$manifest"
[[ "$(dotnet "$dir/securekey-mcp/securekey-mcp.dll" --version)" == "securekey-mcp 1.0.0" ]] || errors+=("installed securekey-mcp --version")
check mono "$dir/Uninstall.exe" /s --install-dir "$dir" --no-shortcuts
check test ! -e "$dir"
rm -rf "$(dirname "$dir")"

# The wizard under Xvfb: the header's close button, clicked while the install runs, leaves the wizard to finish.
wiz="$(mktemp -d)"
Xvfb -displayfd 3 -screen 0 1280x800x24 3>"$wiz/display" > /dev/null 2>&1 & xvfb=$!
until [[ -s "$wiz/display" ]]; do sleep 0.2; done
export DISPLAY=":$(cat "$wiz/display")"
mono "$setup" --install-dir "$wiz/app" --no-shortcuts > /dev/null 2>&1 & pid=$!
shown() { for _ in $(seq 120); do xdotool search --onlyvisible --name "^$1\$" > /dev/null 2>&1 && return; kill -0 $pid 2> /dev/null || return 1; sleep 0.5; done; return 1; }
click() { xdotool mousemove $((250 + $1)) $((140 + $2)) click 1; sleep "$3"; }   # the form is centred on the 1280x800 screen
shown Siguiente && { click 704 488 1.5; click 704 488 0; click 754 23 0; }    # Next, Install, header close
check shown Finalizar
kill $pid $xvfb 2> /dev/null
mono "$wiz/app/Uninstall.exe" /s --install-dir "$wiz/app" --no-shortcuts > /dev/null 2>&1
rm -rf "$wiz"

for e in "${errors[@]}"; do echo "FAIL: $e"; done
if (( ${#errors[@]} )); then echo "setup: 0 passed, 1 failed"; exit 1; fi
echo "setup: 1 passed, 0 failed"
