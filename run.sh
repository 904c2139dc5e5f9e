#!/usr/bin/env bash
# ./run.sh test: builds VelraDex and runs its tests; ./run.sh: builds and starts it.
# Both run under Mono, with moto_server on 127.0.0.1 as the S3 repository and stubs/ on PATH.
set -euo pipefail
cd "$(dirname "$0")"

missing=$(for package in mono-complete xvfb xauth; do dpkg -s "$package" >/dev/null 2>&1 || echo "$package"; done)
if [ -n "$missing" ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
export MONO_IOMAP=all PATH="$PWD/stubs:$PATH"

start_moto() {
	local port
	port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
	moto_server -H 127.0.0.1 -p "$port" >/dev/null 2>&1 &
	trap "kill $!" EXIT
	export AWS_ENDPOINT_URL_S3="http://127.0.0.1:$port"
	timeout 30 bash -c 'until curl -s "$AWS_ENDPOINT_URL_S3" >/dev/null; do sleep 0.2; done'
}

if [ "${1:-}" = test ]; then
	dotnet build tests
	start_moto
	# Downloads and the local index go to a home of the tests' own.
	HOME=$(mktemp -d) xvfb-run -a dotnet test tests --no-build
else
	dotnet build src
	if [ -z "${AWS_ENDPOINT_URL_S3:-}" ]; then
		start_moto
		# A new repository: the bucket named in settings.json, empty.
		curl -sf -X PUT "$AWS_ENDPOINT_URL_S3/$(python3 -c 'import json; print(json.load(open("src/settings.json"))["Credential"]["repo"])')" >/dev/null
	fi
	mono src/bin/Debug/net48/VelraDex.exe
fi
