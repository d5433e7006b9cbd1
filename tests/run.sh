#!/usr/bin/env bash
# Builds, then runs the tests in a network namespace of their own, beside the stand-in devices
set -eu
cd "$(dirname "$0")/.."
dotnet build tests
dotnet build stubs/Device
exec unshare -n -m bash -c '
mount -t sysfs sysfs /sys
ip link set lo up
ip link add xl5a type veth peer name xl5b
ip addr add 10.9.0.1/24 dev xl5a
ip addr add 10.9.0.2/24 dev xl5b
ip link set xl5a up
ip link set xl5b up
stubs/device.sh start 127.0.0.2 --target 127.0.0.2
stubs/device.sh start 127.0.0.3 --beacon protobuf
stubs/device.sh start 127.0.0.4 --beacon recovery
stubs/device.sh start 127.0.0.5 --error "Detector fault"
rc=0
dotnet test tests --no-build || rc=$?
for address in 127.0.0.2 127.0.0.3 127.0.0.4 127.0.0.5; do stubs/device.sh stop $address; done
exit $rc'
