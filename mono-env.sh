#!/usr/bin/env bash
# Builds the library, its tests, the example and the DLT_id.dll stand-in, then runs
# under Mono 6.12 with Xvfb, in a Debian 13 chroot that is prepared once per machine:
#   bash mono-env.sh test                                   the tests
#   bash mono-env.sh example [tipo [imagen1 [imagen2]]]     the example
# The chroot sees this checkout and the NuGet packages at the same paths and keeps the
# caller's working directory (inside the checkout); DLT_ID_INI is passed on.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
R=${MONO_CHROOT:-/opt/mono-trixie}
pkgs=${NUGET_PACKAGES:-$HOME/.nuget/packages}
in_chroot() {
	unshare -m bash -c 'R=$1; shift; mount -t proc proc $R/proc; mount --bind /dev $R/dev
		for d in '"'$root' '$pkgs'"'; do mkdir -p $R$d; mount --bind $d $R$d; done
		exec chroot $R "$@"' - "$R" "$@"
}
if [ ! -e "$R/.ready" ]; then
	command -v debootstrap >/dev/null || { apt-get update -qq; apt-get install -y -qq debootstrap >/dev/null; }
	mirror=$(grep -m1 -oP '^URIs:\s*\K\S+' /etc/apt/sources.list.d/debian.sources 2>/dev/null ||
		awk '/^deb /{print $2; exit}' /etc/apt/sources.list)
	rm -rf "$R"
	debootstrap --variant=minbase trixie "$R" "$mirror" >/dev/null
	in_chroot sh -c 'apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends \
		mono-devel libmono-system-windows-forms4.0-cil libmono-system-net-http4.0-cil libgdiplus xvfb xauth xdotool python3 >/dev/null'
	touch "$R/.ready"
fi
mkdir -p "$root/stubs/bin"
gcc -shared -fPIC -O2 -Wall -o "$root/stubs/bin/libDLT_id.so" "$root/stubs/DLT_id.c"
case "${1:-}" in
	test) dotnet build "$root/tests" -nologo -v q
		cd "$root/tests/bin/Debug/net48"
		run=(mono "$pkgs/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" DltIdNet.Tests.dll -noshadow "${@:2}") ;;
	example) dotnet build "$root/example" -nologo -v q
		run=(mono "$root/example/bin/Debug/net48/Example.exe" "${@:2}") ;;
	*) echo "usage: $0 test|example [args]" >&2; exit 2 ;;
esac
[[ "$PWD/" == "$root/"* ]] || cd "$root"
ini=${DLT_ID_INI:+$(realpath "$DLT_ID_INI")}
in_chroot env -C "$PWD" DLT_ID_INI="$ini" LD_LIBRARY_PATH="$root/stubs/bin" xvfb-run -a "${run[@]}"
