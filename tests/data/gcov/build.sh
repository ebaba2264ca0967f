#!/bin/sh
# Rebuilds the gcov test files (Debian 12: gcc-arm-none-eabi 12.2.rel1). The tests use only the committed files.
# -fprofile-dir/-fprofile-prefix-path make the .gcda path in the object /src/counter.gcda instead of this folder.
set -e
cd "$(dirname "$0")"
ARM="arm-none-eabi-gcc -mcpu=cortex-m3 -mthumb -Os"
$ARM --coverage -fprofile-dir=/src -fprofile-prefix-path="$PWD" -c counter.c -o counter.o
# ARMv4T: 'bx lr' carries an R_ARM_V4BX relocation with symbol index 0
arm-none-eabi-gcc -mcpu=arm7tdmi -marm -Os --coverage -fprofile-dir=/src -fprofile-prefix-path="$PWD" -c counter.c -o counter-v4t.o
$ARM -nostdlib -Wl,-z,max-page-size=4 -T ../elf/cortexm.ld -Wl,-e,accumulate -Wl,--defsym=__gcov_init=0 -Wl,--defsym=__gcov_exit=0 -Wl,--defsym=__gcov_merge_add=0 counter.o -o counter.elf
arm-none-eabi-strip --strip-debug -R .comment counter.o counter-v4t.o counter.elf
rm -f counter.gcno counter-v4t.gcno
