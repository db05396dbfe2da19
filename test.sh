#!/bin/bash
# Builds both programs and runs the tests under Mono, Xvfb and a network namespace of their own,
# so that the discovery multicast never leaves this machine.
set -e
cd "$(dirname "$0")"

need=""
command -v mono > /dev/null || need="$need mono-complete"
command -v xvfb-run > /dev/null || need="$need xvfb xauth"
command -v ip > /dev/null || need="$need iproute2"
if [ -n "$need" ]; then
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi

dotnet build DalviVan.sln

ns=dalvivan-test-$$
ip netns add $ns
trap 'ip netns delete $ns' EXIT
ip netns exec $ns ip link set lo up multicast on
ip netns exec $ns ip route add 224.0.0.0/4 dev lo

# A fresh HOME keeps the tests' Mono registry their own; MONO_IOMAP lets the log path's backslash stand.
export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" DOTNET_CLI_TELEMETRY_OPTOUT=1
export HOME="$(mktemp -d)" MONO_IOMAP=all
ip netns exec $ns xvfb-run -a dotnet test DalviVan.sln --no-build
