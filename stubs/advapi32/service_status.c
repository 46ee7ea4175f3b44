/* Stand-in for advapi32.dll's SetServiceStatus (the Windows service control manager), for Mono.
   There is no control manager to tell: the status is accepted and success returned. */
int SetServiceStatus(void *handle, void *status)
{
    (void)handle;
    (void)status;
    return 1;
}
