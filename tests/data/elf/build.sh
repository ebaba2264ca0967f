#!/bin/sh
# Rebuilds the ELF test files (Debian 12: gcc-arm-none-eabi 12.2, gcc 12.2 on aarch64). The tests use only the committed files.
set -e
cd "$(dirname "$0")"
ARM="arm-none-eabi-gcc -mcpu=cortex-m3 -mthumb -Os"
$ARM -c blink.c -o blink-arm.o
$ARM -mbig-endian -c blink.c -o blink-armbe.o
$ARM -nostdlib -T cortexm.ld -Wl,-q -Wl,-z,max-page-size=4 blink.c -o blink-arm.elf
arm-none-eabi-strip --strip-debug -R .comment blink-arm.elf blink-arm.o blink-armbe.o
gcc -Os -nostdlib -static -fno-pie -no-pie -fno-asynchronous-unwind-tables -Wl,-q -Wl,-z,max-page-size=16 -Wl,--build-id=none prog64.c -o prog64.elf
strip --strip-debug -R .comment prog64.elf
gcc -Os -nostdlib -static-pie -fno-asynchronous-unwind-tables -fno-unwind-tables -Wl,--build-id=none -Wl,-z,norelro exit.c -o exit-a64.elf
