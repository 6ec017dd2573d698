#!/usr/bin/env bash
# Runs SupportApp on Linux x86-64 under Wine, with the RustDesk STAND-IN (stubs/rustdesk) embedded as its
# RustDesk package. Installs Wine and Xvfb from Debian's packages when missing; uses Xvfb when there is no display.
set -euo pipefail
top=$(cd "$(dirname "$0")/.." && pwd)
out="$top/stubs/out"
mkdir -p "$out"
if ! command -v wine >/dev/null || ! command -v Xvfb >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y wine wine64 xvfb fonts-liberation
fi
if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a -s "-screen 0 1280x900x24" bash "$0" "$@"; fi
dotnet publish "$top/stubs/rustdesk/RustDeskStandIn.csproj" -c Release -r win-x64 --self-contained \
    -p:PublishSingleFile=true -p:PublishTrimmed=true -o "$out/rustdesk"
sha=$(dotnet run --project "$top/stubs/packer/RustDeskPacker.csproj" -- "$out/rustdesk.pkg" \
    "$out/rustdesk/rustdesk.exe" "$top/stubs/STAND-IN.txt" "$top/stubs/rustdesk/Program.cs" | tail -n 1)
dotnet publish "$top/src/SupportApp/SupportApp.csproj" -c Release -r win-x64 --self-contained \
    -p:RustDeskPackage="$out/rustdesk.pkg" -p:RustDeskSha256="$sha" -o "$out/SupportApp"
export WINEDEBUG=${WINEDEBUG:--all}
# .NET's W^X code pages end in an internal CLR error under Wine 8.
export DOTNET_EnableWriteXorExecute=0
# Wine has no Segoe UI: map it, and the generic sans-serif font, to Liberation Sans.
printf 'REGEDIT4\n\n[HKEY_CURRENT_USER\\Software\\Wine\\Fonts\\Replacements]\n"Segoe UI"="Liberation Sans"\n"Microsoft Sans Serif"="Liberation Sans"\n' > "$out/fonts.reg"
# The update server is a setting: point it at this machine, so no run here looks up the vendor's server.
export SUPPORTAPP_UPDATE_SERVER=${SUPPORTAPP_UPDATE_SERVER:-http://127.0.0.1:8089/}
wineboot -i >/dev/null 2>&1
wine regedit "$out/fonts.reg"
wine "$out/SupportApp/SupportApp.exe" "$@"
