#!/usr/bin/env bash
# 使い方: stubs/run.sh CMD...
# CMD の前に、DISPLAY がなければ Xvfb を、そして通知サーバーの代替品（stubs/NotifyServer）を
# https://127.0.0.1:443 で起動し、CMD が終わったら自分で起動したものを止める。
# サーバーのホスト名は /etc/hosts で 127.0.0.1 に向け、自己署名証明書を Mono に信頼させる。
set -u
here=$(cd "$(dirname "$0")" && pwd)
data="$here/NotifyServer/data"
hosts="server.example notify-server.example betnotify.example notify.example bets-server.example updates.example"
pids=()
cleanup() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null; wait "$p" 2>/dev/null; done; }
trap cleanup EXIT

mkdir -p "$data"
for h in $hosts; do
  grep -qE "^127\.0\.0\.1[[:space:]].*\b$h\b" /etc/hosts || echo "127.0.0.1 $h" >> /etc/hosts
done
if [ ! -f "$data/cert.pfx" ]; then
  san=$(printf 'DNS:%s,' $hosts)
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=caldaTix stand-in $(date +%s%N)" \
    -addext "subjectAltName=${san%,}" -keyout "$data/key.pem" -out "$data/cert.pem" 2>/dev/null
  openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -in "$data/cert.pem" -inkey "$data/key.pem" -out "$data/cert.pfx" -passout pass:
fi
cert-sync --quiet --user "$data/cert.pem" >/dev/null

if [ -z "${DISPLAY:-}" ]; then
  Xvfb :97 -screen 0 1600x1000x24 -nolisten tcp >/dev/null 2>&1 &
  pids+=($!)
  export DISPLAY=:97
fi

# 音声カードがなければ、ALSA の既定の PCM を null プラグインに向ける（stubs/alsa-null.conf）
if ! grep -qs '^ *[0-9]' /proc/asound/cards; then
  export ALSA_CONFIG_PATH="$here/alsa-null.conf"
fi

dotnet build "$here/NotifyServer" -v q -nologo >/dev/null || exit 1
NOTIFY_SERVER_DATA="$data" dotnet "$here/NotifyServer/bin/Debug/net10.0/NotifyServer.dll" &
pids+=($!)
for i in $(seq 50); do
  curl -sk -o /dev/null https://betnotify.example/api/tuti/bets && break
  sleep 0.2
done

"$@"
