#!/usr/bin/env bash
# Stand-in for Steam, the game install and the translation's patch file, none of which can be had
# here. Given a folder, lays out a Steam install whose libraryfolders.vdf lists a second library,
# an app manifest there naming the game folder, a sparse windata/alldata.bin of the size the
# installer expects with recognisable bytes in the disc-1 region, Steam's InstallPath in a Mono
# registry folder, and a small sample MGS1CZ_patch.dat.gz. Then prints the start command.
# Usage: stubs/steam-game.sh FOLDER
set -euo pipefail
[ $# -eq 1 ] || { echo "usage: $0 FOLDER" >&2; exit 2; }
mkdir -p "$1"
dir=$(cd "$1" && pwd)
exe="$(cd "$(dirname "$0")/.." && pwd)/src/bin/Debug/net48/MGS1CZ.exe"
disc1_offset=4933191680
disc1_size=690577776

mkdir -p "$dir/steam/steamapps" "$dir/library/steamapps/common/MGS Master Collection/windata"
cat > "$dir/steam/steamapps/libraryfolders.vdf" <<VDF
"libraryfolders"
{
	"0"
	{
		"path"		"$dir/steam"
	}
	"1"
	{
		"path"		"$dir/library"
	}
}
VDF
cat > "$dir/library/steamapps/appmanifest_2131630.acf" <<ACF
"AppState"
{
	"appid"		"2131630"
	"installdir"		"MGS Master Collection"
}
ACF

alldata="$dir/library/steamapps/common/MGS Master Collection/windata/alldata.bin"
rm -f "$alldata"
truncate -s $((disc1_offset + disc1_size)) "$alldata"
# The first and the last 15 bytes that the sample patch replaces.
printf 'ORIGINAL DISC 1' | dd of="$alldata" bs=1 seek=$((disc1_offset + 256)) conv=notrunc status=none
printf 'ORIGINAL DISC 1' | dd of="$alldata" bs=1 seek=$((disc1_offset + disc1_size - 15)) conv=notrunc status=none

registry="$dir/registry/LocalMachine/software/valve/steam"
mkdir -p "$registry"
echo "<values><value name=\"InstallPath\" type=\"string\">$dir/steam</value></values>" > "$registry/values.xml"

# VALUE as COUNT little-endian bytes.
little_endian() {
    printf "$(printf "%0$(($1 * 2))x" "$2" | sed -E 's/(..)/\1 /g' | awk '{for (i = NF; i > 0; i--) printf "\\x%s", $i}')"
}
# One record: 8-byte offset (uint64 LE), 4-byte length (uint32 LE), then the bytes.
record() {
    little_endian 8 "$1"
    little_endian 4 "${#2}"
    printf '%s' "$2"
}
{
    printf 'MGS1CZ01'
    record 256 'CESKY PREKLAD 1'
    record $((disc1_size - 15)) 'CESKY PREKLAD 1'
    printf '\xff\xff\xff\xff\xff\xff\xff\xff'
} | gzip -c > "$dir/MGS1CZ_patch.dat.gz"

echo "Stand-in game: $alldata"
echo "Start the installer against it:"
echo "  cd \"$dir\" && MONO_REGISTRY_PATH=\"$dir/registry\" xvfb-run -a mono \"$exe\""
