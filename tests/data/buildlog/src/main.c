#include "board.h"

void set_led(int on);

int main(void)
{
    set_led(1, 2);
    return board_led_state();
}
