#!/bin/sh
# Stand-in for a real Art-Net network: creates the network namespace "lantetra-artnet", joined to
# this machine by a veth pair (this machine: interface "lt-artnet" 10.99.0.1/24; the node:
# "lt-node" 10.99.0.2/24, a private test subnet between the two ends only), and runs the stand-in
# Art-Net node (this folder) inside it. Needs root and iproute2.
#   netns.sh          set up, build and run the node in the foreground (Ctrl+C stops it)
#   netns.sh up       only create the namespace and the veth pair
#   netns.sh down     remove them again
set -e
NS=lantetra-artnet
HOST_IF=lt-artnet
NODE_IF=lt-node
DIR=$(cd "$(dirname "$0")" && pwd)

up() {
    ip netns list | grep -qw "$NS" || ip netns add "$NS"
    if ! ip link show "$HOST_IF" >/dev/null 2>&1; then
        ip link add "$HOST_IF" type veth peer name "$NODE_IF" netns "$NS"
        ip addr add 10.99.0.1/24 dev "$HOST_IF"
        ip -n "$NS" addr add 10.99.0.2/24 dev "$NODE_IF"
    fi
    ip link set "$HOST_IF" up
    ip -n "$NS" link set lo up
    ip -n "$NS" link set "$NODE_IF" up
}

down() {
    ip link del "$HOST_IF" 2>/dev/null || true
    ip netns del "$NS" 2>/dev/null || true
}

case "${1:-run}" in
    up) up ;;
    down) down ;;
    run)
        up
        dotnet build "$DIR/ArtNetNode.csproj" -nologo -v q
        exec ip netns exec "$NS" dotnet "$DIR/bin/Debug/net10.0/ArtNetNode.dll"
        ;;
    *) echo "usage: $0 [up|down]" >&2; exit 2 ;;
esac
