#!/usr/bin/env bash
# Builds the launcher, the stand-ins in stubs/ and the tests, then runs every test under Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c
dotnet build tests/WellaBexLauncher.Tests -nologo -v q
saida=tests/WellaBexLauncher.Tests/bin/Debug/net48
export LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
# The test suffix keeps the tests' registry keys apart from a real installation's.
export SP_LAUNCHER_TESTE=1
xvfb-run -a mono "$saida/runner/xunit.console.exe" "$saida/WellaBexLauncher.Tests.dll" -parallel none -noshadow -xml "$saida/resultado.xml" || falhou=1
python3 - "$saida/resultado.xml" <<'PY' || true
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find('assembly')
t, f, e, s = (int(a.get(k)) for k in ('total', 'failed', 'errors', 'skipped'))
print(f"{t - f - s} passed, {f + e} failed, {s} skipped")
PY
exit ${falhou:-0}
