#!/usr/bin/env bash
# Lays out a sample machine in folder $1, from the built stand-ins in folder $2:
# - reg/: a Mono registry (MONO_REGISTRY_PATH) where an older Obbenix, 24.1.2.3, is installed and its
#   cached package (LocalPackage under Installer/) is gone;
# - windows/System32/msiexec.exe: the Windows Installer stand-in (windir);
# - tmp/ and work/: %TEMP% (TMPDIR) and the working folder of a run;
# - site/: the vendor's download site stand-in, served by python3 -m http.server: listings that lead
#   down to zips that hold the setup.exe stand-in, and a file that no rule accepts.
set -eu
dir=$(realpath "$1"); bin=$2
code='{6F1D2A3B-4C5D-4E6F-8A9B-0C1D2E3F4A5B}'
packed=b3a2d1f6d5c4f6e4a8b9c0d1e2f3a4b5 # the code as TransformGuid packs it
lm="$dir/reg/LocalMachine/software"
products="$lm/microsoft/windows/currentversion/installer/userdata/s-1-5-18/products/$packed"

# values KEY NAME VALUE...: a registry key with string values, as Mono keeps it
values() {
	local key=$1; shift
	mkdir -p "$key"
	{
		echo '<values>'
		while [ $# -gt 0 ]; do printf '<value name="%s" type="string">%s</value>\n' "$1" "$2"; shift 2; done
		echo '</values>'
	} > "$key/values.xml"
}

values "$lm/obbenix software/obbenix" ProductCode "$code" ProductVersion 24.1.2.3 ProductLanguage 1031 \
	SetupKind Client AppPath "$dir/Obbenix/"
mkdir -p "$lm/obbenix software/obbenix/obbenix client"
values "$lm/microsoft/windows/currentversion/uninstall/${code,,}" DisplayName Obbenix DisplayVersion 24.1.2.3
values "$products/installproperties" LocalPackage "$dir/Installer/4f2a1.msi" InstallSource "$dir/source/" \
	DisplayVersion 24.1.2.3 ObbenixData "$dir/ObbenixData/"
values "$products/transforms" "$dir/source/1031.MST" 4f2a2.mst
mkdir -p "$dir/Installer" "$dir/windows/System32" "$dir/tmp" "$dir/work"
cp "$bin/msiexec.exe" "$dir/windows/System32/"

site="$dir/site/Financial_Accounting"
for zip in "24.1/Obbenix Build 24.1.2.3 x64 Release Full.zip" "24.1/Obbenix Build 24.1.2.3 x86 Release.zip" \
	"23.4/Obbenix Build 23.4.0.9 x64 Release Full.zip"; do
	mkdir -p "$(dirname "$site/$zip")"
	(cd "$bin" && python3 -m zipfile -c "$site/$zip" setup.exe)
done
echo "Release notes" > "$site/24.1/ReadMe.txt"
