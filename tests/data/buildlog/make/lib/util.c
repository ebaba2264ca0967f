int util(void)
{
    int spare;
    return 0;
}
