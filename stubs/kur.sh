#!/usr/bin/env bash
# Köprünün bu makinede (Debian, Mono) çalışması için gerekenleri kurar ve yerine geçenleri başlatır:
# Mono ve paketler, biriktiricinin (libwinspool.drv.so) ve seri port modem hatlarının (seri.so)
# yerine geçenler, CUPS'ta varsayılan ham kuyruk "Fis" ve onun aygıtı: 127.0.0.1:9100'de dinleyip
# gelen her baytı stubs/yazici.bin'e ekleyen fiş yazıcısı (socat), Mono kayıt defterinde Run anahtarı.
# Önce bir kez apt-get update gerekir.
set -e
cd "$(dirname "$0")"
apt-get install -y -q mono-devel libmono-system-web-extensions4.0-cil libmono-system-windows-forms4.0-cil >/dev/null
apt-get install -y -q --no-install-recommends cups libcups2-dev socat gcc python3 xvfb xauth trayer x11-utils >/dev/null

gcc -shared -fPIC -o libwinspool.drv.so winspool.c -lcups
gcc -shared -fPIC -o seri.so seri.c -ldl

pkill -f "TCP-LISTEN:9100" || true
setsid socat -u TCP-LISTEN:9100,reuseaddr,fork "OPEN:$PWD/yazici.bin,creat,append" </dev/null >/dev/null 2>&1 &
pgrep -x cupsd >/dev/null || cupsd
until lpstat -r | grep -q "is running"; do sleep 0.2; done
lpadmin -p Fis -E -v socket://127.0.0.1:9100
lpadmin -d Fis

mkdir -p "$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run"
