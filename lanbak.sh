#!/usr/bin/env bash
# Starts a LANBak program from bin/ as an installed machine has it: the data folder stands for
# %windir% (ddsclient.ini, ddsserverlist.ini, the logs) and holds the Mono registry that every
# program of this machine shares. The first start copies the default settings from settings/.
# Usage: ./lanbak.sh server|client|scheduler|browser|versions|sendto|manager [args...]
# LANBAK_DATA names the data folder (default: data/ beside this script).
set -e
top=$(cd "$(dirname "$0")" && pwd)
data=${LANBAK_DATA:-$top/data}
if [ ! -d "$data/registry" ]; then
	mkdir -p "$data"
	cp -r "$top/settings/." "$data/"
	grep -rl @DATA@ "$data" | while IFS= read -r f; do sed -i "s|@DATA@|$data|g" "$f"; done
fi
export MONO_IOMAP=all windir="$data" MONO_REGISTRY_PATH="$data/registry"
gui() { if [ -n "$DISPLAY" ]; then exec mono "$@"; else exec xvfb-run -a mono "$@"; fi; }
service() { exec mono-service --no-daemon -l:"$data/$1.lock" -d:"$top/bin" "$top/bin/$1.exe"; }
what=$1; shift || true
case "$what" in
	server)    gui "$top/bin/Win9xDDSServerApp.exe" "$@" ;;
	client)    service DDSClient ;;
	scheduler) service DDSScheduler ;;
	browser)   gui "$top/bin/DDSBrowser.exe" "$@" ;;
	versions)  gui "$top/bin/ShellFileVersionsApp.exe" "$@" ;;
	sendto)    gui "$top/bin/SyvaRo.exe" "$@" ;;
	manager)   gui "$top/bin/DDSServerManager.exe" "$@" ;;
	*) echo "usage: $0 server|client|scheduler|browser|versions|sendto|manager [args...]" >&2; exit 2 ;;
esac
