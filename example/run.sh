#!/usr/bin/env bash
# Starts the example host with what it needs from stubs/: the EWS stand-in's mailboxes, and the
# cloud stand-in (on CLOUD_PORT, default 8443) as the HTTPS proxy of the example's process only.
#   example/run.sh ews|graph isOnline domain 'DOMAIN\account' password appId tenant secret discoverUrl logLevel
set -euo pipefail
top="$(cd "$(dirname "$0")/.." && pwd)"
port="${CLOUD_PORT:-8443}"
export EWS_MAILBOXES="${EWS_MAILBOXES:-svc@contoso.com,alice@contoso.com,bob@contoso.com}"
dotnet build "$top/Backend.slnx" -v quiet -nologo >/dev/null
"$top/stubs/CloudStandIn/make-certs.sh"
mono "$top/stubs/CloudStandIn/bin/Debug/net48/CloudStandIn.exe" --port "$port" --certs "$top/stubs/CloudStandIn/certs" \
  --app-id "${CLOUD_APP_ID:-app-1}" --secret "${CLOUD_SECRET:-secret-1}" --mailboxes "${CLOUD_MAILBOXES:-alice@contoso.com,bob@contoso.com}" \
  --denied "${CLOUD_DENIED:-}" --rate "${CLOUD_RATE:-0}" > "${CLOUD_LOG:-/tmp/cloud-standin.log}" 2>&1 &
standin=$!
trap 'kill $standin 2>/dev/null' EXIT
until grep -q listening "${CLOUD_LOG:-/tmp/cloud-standin.log}" 2>/dev/null; do sleep 0.2; done
https_proxy="http://127.0.0.1:$port" mono "$top/example/Host/bin/Debug/net48/Host.exe" "$@"
