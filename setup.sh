#!/bin/bash
# Installs what the build, the start command and the tests need, once: Debian's Mono
# (class libraries) and a 32-bit Mono runtime beside it in /opt/mono32.
set -e
if ! command -v mono >/dev/null || [ ! -d /usr/lib/mono/4.5 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete
fi
if [ ! -x /opt/mono32/usr/bin/mono-sgen ]; then
    case "$(dpkg --print-architecture)" in
        amd64) arch=i386 ;;
        arm64) arch=armhf ;;
        *) arch="" ;;
    esac
    if [ -n "$arch" ]; then
        dpkg --add-architecture "$arch"
        apt-get update
        DEBIAN_FRONTEND=noninteractive apt-get install -y libc6:$arch libgcc-s1:$arch zlib1g:$arch libgssapi-krb5-2:$arch
    fi
    tmp="$(mktemp -d)" && chmod 755 "$tmp"
    (cd "$tmp" && apt-get download mono-runtime-sgen${arch:+:$arch} mono-runtime-common${arch:+:$arch})
    for f in "$tmp"/*.deb; do dpkg -x "$f" /opt/mono32; done
    rm -rf "$tmp"
fi
[ -f /opt/mono32/config ] || sed 's#\$mono_libdir#/opt/mono32/usr/lib#g' /etc/mono/config > /opt/mono32/config
