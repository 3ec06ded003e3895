#!/usr/bin/env bash
# The README's build-and-test command. Restores and builds the solution, starts the Microsoft
# Graph and Entra sign-in stand-in (stubs/GraphStub) on 127.0.0.1, runs every test through it with
# HTTPS_PROXY and SSL_CERT_FILE set for the test run alone (the restore must not go through the
# proxy), then stops the stand-in by its process id. Exits with the tests' status.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ConnectAudit.sln

work=$(mktemp -d)
dotnet stubs/GraphStub/bin/Debug/net10.0/GraphStub.dll --port 0 --port-file "$work/port" --pem "$work/stub.pem" >"$work/stub.log" 2>&1 &
stub_pid=$!
trap 'kill "$stub_pid" 2>/dev/null || true; wait "$stub_pid" 2>/dev/null || true; rm -rf "$work"' EXIT
for _ in $(seq 1 150); do
  [ -s "$work/port" ] && break
  sleep 0.2
done
if [ ! -s "$work/port" ]; then
  echo "Graph stand-in did not start:" >&2
  cat "$work/stub.log" >&2
  exit 1
fi

HTTPS_PROXY="http://127.0.0.1:$(cat "$work/port")" SSL_CERT_FILE="$work/stub.pem" \
  dotnet test ConnectAudit.sln --no-build
