#!/usr/bin/env bash
# Starts MariaDB (if it is not running), the local Telegram Bot API stand-in on 127.0.0.1:8081, the
# local RTTF site on 127.0.0.1:8082 and the bot against them (settings: src/appsettings.json, the
# addresses overridden here). Ctrl+C stops all.
set -euo pipefail
cd "$(dirname "$0")"

bash .ci/mariadb
dotnet build ALDENO.sln -v q -nologo
out=src/bin/Debug/net10.0

# Firebase Cloud Messaging is not reachable here: a throwaway service account lets the bot start,
# and its pushes fail and are logged.
key="$out/FIREBASE_PROJECT_ID-firebase-adminsdk-KEY_ID.json"
if [ ! -f "$key" ]; then
  pem=$(openssl genpkey -algorithm RSA -pkeyopt rsa_keygen_bits:2048 2>/dev/null)
  python3 -c 'import json,sys; print(json.dumps({"type":"service_account","project_id":"local","private_key_id":"local","private_key":sys.argv[1]+"\n","client_email":"bot@local.iam.gserviceaccount.com","client_id":"1","token_uri":"http://127.0.0.1:9/token"}))' "$pem" > "$key"
fi

dotnet stubs/TelegramBotApi/bin/Debug/net10.0/TelegramBotApi.dll --urls http://127.0.0.1:8081 &
dotnet stubs/Rttf/bin/Debug/net10.0/Rttf.dll --urls http://127.0.0.1:8082 --data "$PWD/stubs/Rttf/data.json" &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
cd src && dotnet bin/Debug/net10.0/ALDENO.dll --TelegramBotApiUrl=http://127.0.0.1:8081 \
  --RTTF:BaseUrl=http://127.0.0.1:8082 --RTTF:Proxy:Address=http://127.0.0.1:8082 "$@"
