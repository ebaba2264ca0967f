/* Compiled with --coverage for the gcov detaching test (see build.sh). */
int total;

int clamp(int value, int limit)
{
    if (value > limit)
        return limit;
    return value;
}

void accumulate(const int *values, int count)
{
    for (int i = 0; i < count; i++)
        total += clamp(values[i], 100);
}
