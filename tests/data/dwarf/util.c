/* Test program for the size report tests (see build.sh): util_unused, a Thumb function, ends .text and util_table starts .rodata right after it. */
const int util_table[3] = { 1, 2, 3 };

int main(void)
{
    return util_table[1];
}

int util_unused(int v)
{
    return v * util_table[2] + 1;
}
