#!/usr/bin/env bash
# Starts the program the way a user of this machine does: builds it (with the Windows stand-in
# library), uses Xvfb when no X display is set, starts the local stand-in service on 127.0.0.1
# and points the data folder's settings at it where they are not set yet.
set -eu
cd "$(dirname "$0")/.."
port=${FELIXRAVI_PORT:-8787}
dotnet build FelixRavi.csproj -nologo -v q
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:77; Xvfb :77 -screen 0 1920x1080x24 >/dev/null 2>&1 & xvfb=$!
fi
data="${XDG_DATA_HOME:-$HOME/.local/share}/FelixRavi"; mkdir -p "$data"
[ -f "$data/cloud.xml" ] || printf '<CloudConfig><Url>http://127.0.0.1:%s</Url><Key>local-anon-key</Key></CloudConfig>\n' "$port" > "$data/cloud.xml"
[ -f "$data/weather.xml" ] || printf '<WeatherEndpoints><ForecastUrl>http://127.0.0.1:%s/v1/forecast</ForecastUrl><SearchUrl>http://127.0.0.1:%s/v1/search</SearchUrl></WeatherEndpoints>\n' "$port" "$port" > "$data/weather.xml"
python3 stubs/local_service.py "$port" "${FELIXRAVI_CONDITIONS:-}" & service=$!
trap 'kill $service ${xvfb:-} 2>/dev/null' EXIT
MONO_IOMAP=all mono bin/FelixRavi.exe
