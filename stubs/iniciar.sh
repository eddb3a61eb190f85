#!/usr/bin/env bash
# Starts the launcher against the stand-ins: the game's server (stubs/servidor), the game
# (stubs/jogo), ffmpeg (stubs/ffmpeg) and the Windows hosts file (drivers/etc/hosts in the
# working folder, where Conexao looks for it under Mono).
# "bash stubs/iniciar.sh preparar" only builds and lays out run/ (the tests start from it).
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
run=$raiz/run
porta=${PORTA:-8080}
dominio=${DOMINIO:-selvavia.test}
dotnet build "$raiz/Selvavia.csproj" -nologo -v q -o "$run/build"
dotnet build "$raiz/stubs/ffmpeg/ffmpeg.csproj" -nologo -v q -o "$run/ffmpeg"
rm -rf "$run/dados" "$run/launcher"
cp -r "$raiz/stubs/dados" "$run/dados"
mkdir -p "$run/dados/ffmpeg" "$run/launcher/game" "$run/launcher/launcher" "$run/launcher/drivers/etc"
cp "$run/ffmpeg/ffmpeg.exe" "$run/dados/ffmpeg/"
gcc -O2 -o "$run/dados/jogo/Selvavia.exe" "$raiz/stubs/jogo/jogo.c"
cp "$run/dados/jogo/Selvavia.exe" "$run/launcher/game/"
cp -r "$run/build/." "$run/launcher/"
printf '{"servidor":"http://127.0.0.1:%s","dominio":"%s"}\n' "$porta" "$dominio" > "$run/launcher/launcher/config.json"
for n in gameserver api apiv2 static avatar; do echo "127.0.0.1 $n.$dominio"; done > "$run/launcher/drivers/etc/hosts"
[ "$1" = preparar ] && exit 0
python3 -u "$raiz/stubs/servidor/servidor.py" "$run/dados" "$porta" &
servidor=$!
trap 'kill $servidor' EXIT
cd "$run/launcher"
export MONO_IOMAP=all
# keeps the server (and the X server) while a launcher from this folder runs, also one its update restarted
lancar='mono Selvavia.exe; while pgrep -f "$PWD/Selvavia.exe" > /dev/null; do sleep 1; done'
if [ -n "$DISPLAY" ]; then bash -c "$lancar"; else xvfb-run -a bash -c "$lancar"; fi
