#!/usr/bin/env bash
# Stand-in for PLANET9's installer: puts bin/PLANET9.exe into DIR/current and writes the Uninstall
# key in HKLM (Mono's registry: $MONO_REGISTRY_PATH when set) as the installer leaves it.
# Usage: stubs/install-planet9.sh DIR
set -e
dir=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$1/current"
cp "$dir/bin/PLANET9.exe" "$1/current/"
win=$(cd "$1" && pwd | tr / '\\')
csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"Software\Microsoft\Windows\CurrentVersion\Uninstall\{815fb197-dda2-5899-803f-c9b5a3db3523}\").SetValue(\"UninstallString\", @\"\"\"$win\current\Uninstall PLANET9.exe\"\" /allusers\");"
