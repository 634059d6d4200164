#!/bin/sh
# Makes the dotnet-mgcb 3.8.3 tool (installed by MonoGame.Content.Builder.Task into MGCBToolDirectory)
# usable on Debian 12. Run by the PrepareMgcbForLinux target in Asteroids.csproj before the content build.
#  1. The bundled runtimes/linux-*/native/libassimp.so needs glibc 2.38; link Debian's libassimp.so.5
#     (package libassimp5) over it so FbxImporter can load models.
#  2. mgcb tries to `dotnet tool install` mgcb-ffmpeg / mgcb-ffprobe, which NuGet here does not serve:
#     put wrappers around the system ffmpeg / ffprobe in the tool's linux/ folder and write
#     linux/tools_version.txt so mgcb does not try to install them.
# Usage: prepare-mgcb-linux.sh <MGCBToolDirectory>
set -eu

tooldir=${1:?usage: $0 <MGCBToolDirectory>}
version=3.8.3

# The folder that holds mgcb.dll, e.g. <tooldir>/.store/dotnet-mgcb/3.8.3/dotnet-mgcb/3.8.3/tools/net8.0/any
dll=$(find "$tooldir/.store/dotnet-mgcb/$version" -name mgcb.dll -path '*/tools/*' 2>/dev/null | head -n 1)
if [ -z "$dll" ]; then
    echo "prepare-mgcb-linux: mgcb.dll not found under $tooldir (tool not installed?)" >&2
    exit 1
fi
any=$(dirname "$dll")

case $(uname -m) in
    x86_64)        rid=linux-x64;   triplet=x86_64-linux-gnu ;;
    aarch64|arm64) rid=linux-arm64; triplet=aarch64-linux-gnu ;;
    *)             rid=; triplet= ;;
esac

# 1. libassimp
bundled="$any/runtimes/$rid/native/libassimp.so"
system="/usr/lib/$triplet/libassimp.so.5"
if [ -n "$rid" ] && [ -e "$bundled" ]; then
    if [ -e "$system" ]; then
        if [ "$(readlink "$bundled" || true)" != "$system" ]; then
            ln -sf "$system" "$bundled"
            echo "prepare-mgcb-linux: linked $system over the bundled libassimp.so"
        fi
    else
        echo "prepare-mgcb-linux: $system not found (apt-get install libassimp5); models may fail to build" >&2
    fi
fi

# 2. ffmpeg / ffprobe wrappers
mkdir -p "$any/linux"
for tool in ffmpeg ffprobe; do
    command -v "$tool" >/dev/null 2>&1 ||
        echo "prepare-mgcb-linux: $tool not found (apt-get install ffmpeg); audio will fail to build" >&2
    wrapper="$any/linux/mgcb-$tool"
    printf '#!/bin/sh\nexec %s "$@"\n' "$tool" > "$wrapper.tmp"
    chmod +x "$wrapper.tmp"
    mv -f "$wrapper.tmp" "$wrapper"
done
printf '%s' "$version.0" > "$any/linux/tools_version.txt"
