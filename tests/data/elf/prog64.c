/* Small 64-bit test program for the ELF tests (no libc). */
long total = 3;
static long values[4];
const char label[] = "sum";

long add(long a, long b)
{
    return a + b;
}

const char *const name = label;

void _start(void)
{
    values[1] = add(total, 4);
    total = values[1] + (long)name;
    for (;;)
        ;
}
