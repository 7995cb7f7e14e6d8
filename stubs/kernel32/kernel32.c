/* Stand-in for kernel32.dll's AttachConsole, which Mono on Linux does not have: a program here
   already writes to the terminal that started it, so there is nothing to attach and it reports
   success. build.sh compiles it beside RalroTix.exe with the RalroTix.exe.config that maps it. */
int AttachConsole(int process_id)
{
    (void)process_id;
    return 1;
}
