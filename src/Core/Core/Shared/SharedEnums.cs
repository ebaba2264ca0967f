/*
 * Small shared enums. The flag sets use one bit per member, SwitchState2 has Off as zero, and the
 * internal ImportanceLevel rises from Lowest to Highest.
 */
using System;

[Flags]
public enum FeatureFlags
{
    None = 0,
    First = 1,
    Second = 2,
    Third = 4,
    Fourth = 8,
}

public enum SwitchState2
{
    Off,
    On
}

internal enum ImportanceLevel
{
    Lowest,
    Low,
    High,
    Highest
}

[Flags]
public enum BuildOptions
{
    None = 0,
    Verbose = 1,
}

[Flags]
public enum MatchOptions
{
    None = 0,
    IgnoreCase = 1,
}

[Flags]
public enum LookupOptions
{
    None = 0,
    Strict = 1,
}
