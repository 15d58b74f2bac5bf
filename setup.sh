#!/usr/bin/env bash
# Installs what the three programs and their tests need on Debian (as root), builds them, builds
# and installs the NetSDK stand-in, and lays out run/, the folder that plays Program Files and
# System32 for the installer and the uninstaller under Mono.
set -euo pipefail
cd "$(dirname "$0")"
export DEBIAN_FRONTEND=noninteractive
apt-get update -q
apt-get install -y -q mono-complete xvfb xauth ffmpeg gcc iproute2 bsdutils
[ -x /opt/pwsh/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path /opt/pwsh

install -d /var/lib/cyvonix-netsdk/sdk
install -d -m 700 /var/lib/cyvonix-netsdk/private
gcc -shared -fPIC -O2 -o /var/lib/cyvonix-netsdk/sdk/libdhnetsdk.so stubs/netsdk/netsdk.c -lpthread
[ -f /var/lib/cyvonix-netsdk/private/v137.json ] || install -m 600 ObsaVia/v137.json /var/lib/cyvonix-netsdk/private/

dotnet build CyvoNix.slnx -c Release

mkdir -p run/WindowsPowerShell/v1.0
ln -sfn /opt/pwsh/pwsh run/WindowsPowerShell/v1.0/powershell.exe
ln -sfn /opt/pwsh/pwsh 'run/WindowsPowerShell\v1.0\powershell.exe'
cp Setup/bin/Release/net48/Setup.exe run/
