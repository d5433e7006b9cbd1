#!/usr/bin/env bash
# Stand-in for the analyzer instrument: starts its ZeroMQ and beacon ports (Device/) and its SSH port
# (Debian's sshd, each command chrooted in a device root built here), or stops them.
#   stubs/device.sh start [ADDRESS] [Device options: --beacon text|protobuf|recovery --error TEXT ...]
#   stubs/device.sh stop [ADDRESS]
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
action=${1:-}
address=${2:-127.0.0.2}
dir=${TMPDIR:-/tmp}/xl5dash-device-$address

if [ "$action" = stop ]; then
    [ -f "$dir/pids" ] && kill $(cat "$dir/pids") 2>/dev/null || true
    rm -f "$dir/pids"
    exit 0
fi
if [ "$action" != start ]; then
    echo "usage: $0 start|stop [ADDRESS] [Device options]" >&2
    exit 1
fi
shift $(( $# < 2 ? $# : 2 ))
device_dll=$stubs/Device/bin/Debug/net10.0/Device.dll
[ -f "$device_dll" ] || { echo "build the stand-in first: dotnet build stubs/Device" >&2; exit 1; }

# The device root: busybox for the shell tools, scp and GNU tar (for --exclude) with their libraries, and the device's own files
rm -rf "$dir" && mkdir -p "$dir"
root=$dir/root
mkdir -p "$root"/{bin,dev,etc/network,proc,tmp,config,factory,var/log,usr/bin} \
    "$root"/brimerel/{INTERNAL_USE,INTERNAL_USE_TMP/sub,usr/bin}
cp /bin/busybox "$root/bin/"
for tool in sh cat echo mkdir rm cp ln touch stat dd gzip grep sed awk tr tail head strings cmp yes sync uname date; do
    ln -s busybox "$root/bin/$tool"
done
for file in /usr/bin/scp /usr/bin/tar $(ldd /usr/bin/scp /usr/bin/tar | grep -o '/[^ :]*'); do
    mkdir -p "$root$(dirname "$file")" && cp "$file" "$root$file"
done
mknod -m 666 "$root/dev/null" c 1 3
mknod -m 666 "$root/dev/zero" c 1 5

script() { printf '#!/bin/sh\n%s\n' "$2" > "$root$1" && chmod +x "$root$1"; }
script /usr/bin/bootMode 'grep -o "bootMode=[a-z]*" /proc/cmdline | sed "s/bootMode=//"'
script /usr/bin/set_ip_address.sh 'if [ "$1" = restore ]; then from=interfaces.default; else from=interfaces.static; fi
cp /etc/network/$from /etc/network/interfaces'
# mtd_debug erase|write|read DEVICE OFFSET LENGTH [FILE], on the file that stands for the NOR flash
script /usr/bin/mtd_debug 'case "$1" in
erase) dd if=/dev/zero of=$2 bs=$(($4)) seek=$(($3)) count=1 oflag=seek_bytes conv=notrunc 2>/dev/null ;;
write) dd if=$5 of=$2 bs=$(($4)) seek=$(($3)) count=1 oflag=seek_bytes conv=notrunc 2>/dev/null ;;
read) dd if=$2 of=$5 bs=$(($4)) skip=$(($3)) count=1 iflag=skip_bytes 2>/dev/null ;;
*) echo "mtd_debug: unknown command $1" >&2; exit 1 ;;
esac'
# partx, lsblk and blkid print from the partition table in /etc/partitions
script /usr/bin/partx 'nr=${3%%:*}; name=${4##*/}p$nr
echo "NR START END SECTORS SIZE NAME UUID"
awk -v n="$name" "\$1 == n { print \$2, \$3, \$4, \$5, \$6, \$8, \"-\" }" /etc/partitions'
script /usr/bin/lsblk 'echo "NAME MAJ:MIN RM SIZE RO TYPE MOUNTPOINT"
awk "{ print \$1, \"179:\" \$2, 0, \$6, 0, \"part\", \$7 }" /etc/partitions'
script /usr/bin/blkid 'awk -v n="${1##*/}" "\$1 == n { print \"/dev/\" \$1 \": LABEL=\\\"\" \$8 \"\\\" TYPE=\\\"ext4\\\"\" }" /etc/partitions'
script /usr/bin/reboot 'date >> /var/log/reboot'
script /usr/bin/camarod 'echo camarod'

cat > "$root/etc/partitions" <<'TABLE'
mmcblk0p1 1 2048 526335 524288 256M /boot BOOT
mmcblk0p2 2 526336 2623487 2097152 1G / ROOTFS
mmcblk0p3 3 2623488 3672063 1048576 512M /factory FACTORY
TABLE
echo "root:x:0:0:root:/:/bin/sh" > "$root/etc/passwd"
echo "root:x:0:" > "$root/etc/group"
printf 'auto eth0\niface eth0 inet dhcp\n' > "$root/etc/network/interfaces.default"
printf 'auto eth0\niface eth0 inet static\n' > "$root/etc/network/interfaces.static"
cp "$root/etc/network/interfaces.default" "$root/etc/network/interfaces"
printf 'PackageBuild = 1234\nrelease = 5.2.0-rc1\n' > "$root/brimerel/package_manifest"
echo "console=ttymxc0 bootMode=emmc cpuId=1" > "$root/proc/cmdline"
printf 'U-Boot 2016.03 (stand-in)\n' > "$root/u-boot.imx"
{ head -c 1024 /dev/zero; cat "$root/u-boot.imx"; head -c 2097152 /dev/zero; } > "$root/dev/mtd0"
echo "1 0 0 1 0 0 65536" > "$root/config/pointercal"
echo kernel > "$root/uImage"
echo ramdisk > "$root/initrd"
echo device > "$root/brimerel/INTERNAL_USE/calibration"
echo update > "$root/brimerel/INTERNAL_USE_TMP/calibration"
echo new > "$root/brimerel/INTERNAL_USE_TMP/sub/settings"

# sshd: root by the key that SshPrivateKey embeds, every command run inside the device root
ssh-keygen -q -t ed25519 -N "" -f "$dir/host_key"
cp "$stubs/device_root_key.pub" "$dir/authorized_keys"
cat > "$dir/sshd_config" <<CONFIG
ListenAddress $address
HostKey $dir/host_key
PidFile none
PermitRootLogin prohibit-password
PasswordAuthentication no
KbdInteractiveAuthentication no
UsePAM no
StrictModes no
AuthorizedKeysFile $dir/authorized_keys
ForceCommand /usr/sbin/chroot $root /bin/sh -c "\$SSH_ORIGINAL_COMMAND"
CONFIG
mkdir -p /run/sshd
/usr/sbin/sshd -D -f "$dir/sshd_config" -E "$dir/sshd.log" &
echo $! > "$dir/pids"
dotnet "$device_dll" --address "$address" "$@" > "$dir/device.log" 2>&1 &
echo $! >> "$dir/pids"
sleep 2
echo "device stand-in at $address, pids: $(cat "$dir/pids" | tr '\n' ' ')"
