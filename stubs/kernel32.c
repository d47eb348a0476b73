/* Stand-in for the one kernel32.dll function that EmbeddedRuntime calls, for Mono off Windows,
   where the non-Windows build maps kernel32.dll here. Linux has no DLL search path to change,
   so SetDllDirectoryW reports success. */
int SetDllDirectoryW(const void *path_name)
{
    (void)path_name;
    return 1;
}
