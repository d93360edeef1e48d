#!/usr/bin/env bash
# Stand-ins for the game's servers. Update server: lays out a few game files (the game client's
# stand-in, stubs/game-client.cs built with mcs, as System/L2.exe) and their manifest.json in
# stubs/update-server/www and serves them with Debian's nginx on 127.0.0.1:8080 (HTTP Range
# answers 206). Login server: a TCP listener on 127.0.0.1:2106, Debian's netcat-openbsd.
# Run again to lay out and start anew.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir="$here/update-server"
www="$dir/www"

for pid in "$dir/nginx.pid" "$dir/nc.pid"; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
done
rm -rf "$dir" && mkdir -p "$www/files/System" "$www/files/Maps"

printf '[Game]\nLanguage=English\nServer=127.0.0.1\n' > "$www/files/System/l2.ini"
for i in $(seq 1 80000); do printf 'map cell %08d terrain stone water grass sand\n' "$i"; done > "$www/files/Maps/world.dat"
mcs -out:"$www/files/System/L2.exe" "$here/game-client.cs"

files=""
for path in System/L2.exe System/l2.ini Maps/world.dat; do
    md5=$(md5sum "$www/files/$path" | cut -d' ' -f1)
    size=$(stat -c %s "$www/files/$path")
    files="$files${files:+,}
    { \"Path\": \"$path\", \"Md5\": \"$md5\", \"Size\": $size }"
done

cat > "$www/manifest.json" <<JSON
{
  "Version": "1.0.0",
  "UpdateLabel": "Client 1.0.0",
  "BaseUrl": "http://127.0.0.1:8080/files/",
  "Files": [$files
  ],
  "NewsItems": [
    { "Tag": "PATCH", "Title": "Patch 1.0.0", "Subtitle": "Client files refreshed\nby the update server.", "Url": "https://example.com/news/patch" },
    { "Tag": "EVENT", "Title": "Weekend Siege", "Subtitle": "Castle sieges every\nSaturday night.", "Url": "" },
    { "Tag": "NEWS", "Title": "Server Open", "Subtitle": "The world is open\nfor new heroes.", "Url": "http://example.com/news/open" }
  ],
  "Offers": [
    { "Title": "Hero Bundle", "Subtitle": "Armor and weapon set", "Discount": "-25%", "Label": "THIS WEEK", "Url": "https://example.com/shop/hero" },
    { "Title": "Gold Chest", "Subtitle": "Coins for the shop", "Discount": "-10%", "Label": "DAILY", "Url": "https://example.com/shop/gold" }
  ],
  "QuickAccess": [
    { "Title": "Forum", "Subtitle": "Talk to players", "Url": "https://example.com/forum" },
    { "Title": "Wiki", "Subtitle": "Guides and maps", "Url": "http://example.com/wiki" }
  ]
}
JSON

cat > "$dir/nginx.conf" <<CONF
worker_processes 1;
pid $dir/nginx.pid;
error_log $dir/error.log;
events { }
http {
    access_log $dir/access.log;
    types { application/json json; }
    default_type application/octet-stream;
    server {
        listen 127.0.0.1:8080;
        root $www;
    }
}
CONF
nginx -c "$dir/nginx.conf"
echo "update server: http://127.0.0.1:8080/manifest.json"
nc -dlk 127.0.0.1 2106 > /dev/null 2>&1 &
echo $! > "$dir/nc.pid"
echo "login server: 127.0.0.1:2106"
