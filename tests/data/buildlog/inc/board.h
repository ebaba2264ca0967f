#ifndef BOARD_H
#define BOARD_H
static int board_led_state(void)
{
    int unused;
    return 0;
}
#endif
