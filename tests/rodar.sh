#!/usr/bin/env bash
# Builds the launcher and the stand-ins (stubs/iniciar.sh preparar), then runs every test under Xvfb,
# in the runner's own AppDomain: unloading a test AppDomain can hang Mono.
set -e
raiz=$(cd "$(dirname "$0")/.." && pwd)
bash "$raiz/stubs/iniciar.sh" preparar
dotnet build "$raiz/tests/Selvavia.Tests.csproj" -nologo -v q -o "$raiz/run/testes"
export MONO_IOMAP=all
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  "$raiz/run/testes/Selvavia.Tests.dll" -parallel none -noshadow -appdomains denied
