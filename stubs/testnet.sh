#!/bin/bash
# The test network: network namespaces joined by a bridge, with addresses that exist only there.
#   hu-br   the bridge
#   hu-pc   the program's namespace; its only card is pc0, 10.99.0.1/24, MAC 02:00:00:00:00:01
#   hu-devN one device server stand-in each; card dev0, 10.99.0.1N/24, MAC 00:24:77:00:00:0N
# Usage (as root): stubs/testnet.sh up | down
set -e
DEVICES="1 2"
case "$1" in
up)
    "$0" down 2>/dev/null || true
    ip netns add hu-br
    ip -n hu-br link add br0 type bridge
    ip -n hu-br link set br0 up
    ip netns add hu-pc
    ip -n hu-pc link set lo up
    ip -n hu-br link add pc0 address 02:00:00:00:00:01 type veth peer name br-pc
    ip -n hu-br link set pc0 netns hu-pc
    ip -n hu-br link set br-pc master br0 up
    ip -n hu-pc addr add 10.99.0.1/24 dev pc0
    ip -n hu-pc link set pc0 up
    for n in $DEVICES; do
        ip netns add hu-dev$n
        ip -n hu-dev$n link set lo up
        ip -n hu-br link add dev0 address 00:24:77:00:00:0$n type veth peer name br-dev$n
        ip -n hu-br link set dev0 netns hu-dev$n
        ip -n hu-br link set br-dev$n master br0 up
        ip -n hu-dev$n addr add 10.99.0.1$n/24 dev dev0
        ip -n hu-dev$n link set dev0 up
    done
    ;;
down)
    for ns in hu-pc hu-br $(for n in $DEVICES; do echo hu-dev$n; done); do
        ip netns pids $ns 2>/dev/null | xargs -r kill 2>/dev/null || true
        ip netns del $ns 2>/dev/null || true
    done
    ;;
*)
    echo "usage: $0 up|down" >&2; exit 2
    ;;
esac
