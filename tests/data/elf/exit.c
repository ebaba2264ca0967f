/* Small aarch64 Linux program for the ELF save test (no libc): exits with exit_code, the only variable in .data. */
int exit_code = 42;

void _start(void)
{
    register long x0 __asm__("x0") = exit_code;
    register long x8 __asm__("x8") = 93; /* exit */
    __asm__ volatile("svc 0" : : "r"(x0), "r"(x8));
    for (;;)
        ;
}
