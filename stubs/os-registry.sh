#!/bin/sh
# Stand-in for the Windows registry's OS version values (HKLM\SOFTWARE\Microsoft\Windows NT\
# CurrentVersion), which SystemSampler reads: Mono keeps its registry under $MONO_REGISTRY_PATH,
# and this writes that key from /etc/os-release, so the OS field shows this machine's system.
set -eu
: "${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to the folder of the Mono registry}"
. /etc/os-release
key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/windows nt/currentversion"
mkdir -p "$key"
xml() { printf '%s' "$1" | sed 's/&/\&amp;/g; s/</\&lt;/g; s/>/\&gt;/g'; }
cat > "$key/values.xml" <<XML
<values>
<value name="ProductName" type="string">$(xml "${NAME:-Linux}")</value>
<value name="DisplayVersion" type="string">$(xml "${VERSION_ID:-}")</value>
<value name="CurrentBuildNumber" type="string">$(xml "${VERSION_CODENAME:-}")</value>
</values>
XML
