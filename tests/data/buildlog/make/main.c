#include "board.h"

int main(void)
{
    int count;
    return board_init();
}
