#!/usr/bin/env bash
# Stand-in for the game's update server: lays out a few game files and their manifest.json in
# stubs/update-server/www and serves them with Debian's nginx on 127.0.0.1:8080 (HTTP Range
# answers 206). Run again to lay out and start anew.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
dir="$here/update-server"
www="$dir/www"

[ -f "$dir/nginx.pid" ] && kill "$(cat "$dir/nginx.pid")" 2>/dev/null || true
rm -rf "$dir" && mkdir -p "$www/files/System" "$www/files/Maps"

printf '[Game]\nLanguage=English\nServer=127.0.0.1\n' > "$www/files/System/l2.ini"
for i in $(seq 1 80000); do printf 'map cell %08d terrain stone water grass sand\n' "$i"; done > "$www/files/Maps/world.dat"

files=""
for path in System/l2.ini Maps/world.dat; do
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
