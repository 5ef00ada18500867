#!/bin/sh
# Stand-in for i2_repack.exe, the tool that packs I2 Localization translations into a game's .assets
# file; the tool can't be had here. It checks its arguments and writes the template unchanged.
if [ $# -ne 5 ] || [ "$2" != --template ] || [ "$4" != -o ] || [ ! -f "$1" ] || [ ! -f "$3" ]; then
    echo "usage: i2_repack <translations.json> --template <original.assets> -o <output.assets>" >&2
    exit 2
fi
cp "$3" "$5"
