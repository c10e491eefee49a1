#!/usr/bin/env bash
# Builds the Win32 stand-in (win32.c) and maps the DLLs PrisaNix imports to it for Mono, in
# ~/.mono/config, which Mono reads after its own config. Used by stubs/run.sh and .ci/run.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -o "$here/libprisanix-win32.so" "$here/win32.c" -lX11 -lXss -lpthread
mkdir -p ~/.mono
cat > ~/.mono/config <<XML
<configuration>
  <dllmap dll="i:kernel32.dll" target="$here/libprisanix-win32.so" os="!windows" />
  <dllmap dll="i:user32.dll" target="$here/libprisanix-win32.so" os="!windows" />
  <dllmap dll="i:dwmapi.dll" target="$here/libprisanix-win32.so" os="!windows" />
</configuration>
XML
