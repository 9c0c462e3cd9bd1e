#!/usr/bin/env bash
# Builds the solution and runs every test: the core and service tests with dotnet test, then the
# add-in tests under Mono against the real service started here on 127.0.0.1:5150.
set -eo pipefail
cd "$(dirname "$0")"
export NORTADEX_TESSDATA="${NORTADEX_TESSDATA:-/usr/share/tesseract-ocr/5/tessdata}"

dotnet build Nortadex.sln
dotnet build tests/Nortadex.AddIn.Tests

log=$(mktemp)
dotnet test Nortadex.sln --no-build | tee "$log"

data=$(mktemp -d)
dotnet Nortadex.Service/bin/Debug/net10.0/Nortadex.Service.dll \
    --Nortadex:DataFolder="$data" --Nortadex:TessDataFolder="$NORTADEX_TESSDATA" > "$data/service.log" 2>&1 &
service=$!
trap 'kill $service 2>/dev/null || true' EXIT
for _ in $(seq 1 60); do
    curl -sf http://127.0.0.1:5150/health > /dev/null && break
    sleep 1
done

runner=$(find ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48 -name xunit.console.exe)
mono "$runner" tests/Nortadex.AddIn.Tests/bin/Debug/net48/Nortadex.AddIn.Tests.dll | tee -a "$log"

# One closing line for all runners.
python3 - "$log" <<'PY'
import re, sys
text = open(sys.argv[1], encoding="utf-8", errors="replace").read()
passed = failed = 0
for p, f in re.findall(r"Failed:\s+(\d+), Passed:\s+(\d+)", text):
    failed += int(p); passed += int(f)
for total, errors, fails, skipped in re.findall(r"Total: (\d+), Errors: (\d+), Failed: (\d+), Skipped: (\d+)", text):
    failed += int(errors) + int(fails); passed += int(total) - int(errors) - int(fails) - int(skipped)
print(f"{passed} passed, {failed} failed")
PY
