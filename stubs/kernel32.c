/* Stand-in for kernel32.dll's GetModuleHandleW on Mono: no Windows module is loaded in this process. */
void *GetModuleHandleW(const void *moduleName)
{
    return 0;
}
