/* Test program for the DWARF reader tests (see build.sh). */
typedef unsigned int u32;

enum mode { MODE_OFF, MODE_ON = 5 };

struct point {
    int x;
    short y;
    u32 flags : 3;
};

struct point origin = { 1, 2, 3 };
volatile u32 counter;
const char name[8] = "sample";
static int table[4][3];

static inline __attribute__((always_inline)) int scale(int v, int f)
{
    int r = v * f;
    return r + (int)counter;
}

__attribute__((noinline)) int sum_points(struct point *p, int count)
{
    int total = 0;
    for (int i = 0; i < count; i++) {
        int w = scale(p[i].x, 3);
        total += w + p[i].y;
        counter++;
    }
    return total;
}

static inline __attribute__((always_inline)) void bump(int value)
{
    counter += (u32)value;
}

__attribute__((noinline)) enum mode pick(int value)
{
    bump(value);
    table[value & 3][1] = value;
    return value > 2 ? MODE_ON : MODE_OFF;
}

int main(void)
{
    struct point pts[2] = { { 3, 4, 1 }, { 5, 6, 2 } };
    int s = sum_points(pts, 2);
    return pick(s) + name[0] + origin.x;
}
