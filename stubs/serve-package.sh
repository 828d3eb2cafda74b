#!/usr/bin/env bash
# Stand-in for the download server: packs the sample package in stubs/package/ into Quaderen.zip,
# the archive's name at the end of the installer's download address, and serves it over HTTP on
# 127.0.0.1 at the port given as the first argument (8080 where none is given), in the foreground.
set -e
port=${1:-8080}
dir=$(mktemp -d)
cd "$(dirname "$0")/package"
python3 -m zipfile -c "$dir/Quaderen.zip" *
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$dir"
