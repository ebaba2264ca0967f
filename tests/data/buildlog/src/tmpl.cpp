template <class T> int twice(T value)
{
    return value.size() * 2;
}

int run()
{
    return twice(21);
}
