#!/usr/bin/env bash
# Builds every project and runs the tests under Mono, inside Xvfb, with the SQL Server stand-in
# started on 127.0.0.1 for the run. Installs Mono, Xvfb and xauth from Debian's packages when missing.
set -uo pipefail
cd "$(dirname "$0")"

if ! { command -v mono && [ -d /usr/lib/mono/4.5/Facades ] && [ -d /usr/lib/mono/gac/System.Windows.Forms ] \
    && [ -d /usr/lib/mono/gac/WindowsBase ] && command -v xvfb-run && command -v xauth; } >/dev/null; then
    apt-get update -qq || exit 1
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-runtime mono-devel libmono-system-windows-forms4.0-cil \
        libmono-system-drawing4.0-cil libmono-system-data4.0-cil libmono-system-xml4.0-cil libmono-windowsbase4.0-cil \
        xvfb xauth >/dev/null || exit 1
fi

dotnet build AllProjects.slnx -nologo -v q || exit 1

export MONO_IOMAP=all
port=${SQL_PORT:-14330}
export SQL_SERVER="127.0.0.1,$port"
data=$(mktemp -d)
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe "$port" "$data" &
server=$!
trap 'kill $server 2>/dev/null; rm -rf "$data"' EXIT
for _ in $(seq 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break
    sleep 0.2
done

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
log=$(mktemp)
# -noreset: Xvfb resets whenever its last client leaves (the tests open and close one first); a connection made during that reset can be refused.
# -noappdomain: Mono can hang unloading the tests' AppDomain when the run ends.
xvfb-run -a -s "-noreset -screen 0 1280x1024x24" mono "$runner" tests/Tests/bin/Debug/net48/Tests.dll -parallel none -noappdomain 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
summary=$(grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*' "$log" | tail -1)
read -r total errors failed skipped <<<"$(echo "$summary" | tr -dc '0-9 ' | tr -s ' ')"
rm -f "$log"
total=${total:-0}; errors=${errors:-0}; failed=${failed:-0}; skipped=${skipped:-0}
echo "$((total - errors - failed - skipped)) passed, $((failed + errors)) failed, $skipped skipped"
[ "$rc" -eq 0 ] && [ "$total" -gt 0 ] && [ "$((failed + errors))" -eq 0 ]
