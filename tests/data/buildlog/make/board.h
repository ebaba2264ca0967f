#ifndef BOARD_H
#define BOARD_H
static int board_init(void)
{
    int unused;
    return 0;
}
#endif
