#!/usr/bin/env bash
# Installs the built Setup.exe under Mono into a temporary folder, checks the files, then uninstalls.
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

for e in "${errors[@]}"; do echo "FAIL: $e"; done
if (( ${#errors[@]} )); then echo "setup: 0 passed, 1 failed"; exit 1; fi
echo "setup: 1 passed, 0 failed"
