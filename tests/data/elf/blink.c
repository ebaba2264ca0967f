/* Small Cortex-M test program for the ELF tests (no libc). */
typedef unsigned int uint32_t;

volatile uint32_t counter = 5;
uint32_t scratch[4];
const char greeting[] = "hello";

static void delay(uint32_t n)
{
    while (n--)
        counter++;
}

void blink(void)
{
    delay(counter);
}

void (*const handlers[])(void) = { blink, blink };
const char *const message = greeting + 1;

void Reset_Handler(void)
{
    scratch[0] = (uint32_t)message[0];
    for (;;)
        handlers[counter & 1]();
}
