//The value kept per .init_array/.fini_array section that GcovDetacher renames (the section name is the key).
public struct PatchedMethodInfo
{
}
