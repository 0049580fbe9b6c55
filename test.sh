#!/usr/bin/env bash
# Builds everything and runs every test; the cloud stand-in's certificates are made first.
set -euo pipefail
cd "$(dirname "$0")"
stubs/CloudStandIn/make-certs.sh
dotnet test Backend.slnx
