#!/usr/bin/env bash
# Builds the installer (EllaVioSetup, which publishes Órbita Stream and embeds it as its payload)
# and runs its own --validate-payload under Mono with a virtual X display.
# Called by .ci/run after the tests; run from the repository root.
set -euo pipefail
cd "$(dirname "$0")/.."

packages=(mono-runtime libmono-system-windows-forms4.0-cil libmono-system-io-compression4.0-cil
          libmono-system-io-compression-filesystem4.0-cil xvfb xauth)
if ! dpkg -s "${packages[@]}" >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq "${packages[@]}" >/dev/null
fi

dotnet build EllaVioSetup/EllaVioSetup.csproj -c Release -nologo -v:minimal
exe=EllaVioSetup/bin/Release/net48/EllaVioSetup.exe
report=EllaVioSetup/bin/Release/net48/stream-installer-validation.txt
payload=EllaVioSetup/obj/payload/EllaVioSetup.payload.zip
rm -f "$report"
xvfb-run -a mono "$exe" --validate-payload
cat "$report"; echo

# PASS, the payload embedded in the exe is the zip that was built, it holds EllaVio.exe at its
# root, and the installer counted the same number of files in it.
python3 - "$report" "$payload" "$exe" <<'PY'
import re, sys, zipfile
report, payload, exe = (open(p, 'rb').read() for p in sys.argv[1:])
text = report.decode('utf-8')
m = re.match(r'PASS .*?; (\d+) files;', text)
assert m, 'the installer did not report PASS: ' + text
assert payload in exe, 'the payload zip is not embedded in EllaVioSetup.exe'
names = zipfile.ZipFile(sys.argv[2]).namelist()
assert 'EllaVio.exe' in names, 'the payload has no EllaVio.exe: %s' % names
assert int(m.group(1)) == len(names), 'the installer counted %s files, the zip has %d' % (m.group(1), len(names))
print('installer payload ok: %d files: %s' % (len(names), ', '.join(sorted(names))))
PY
