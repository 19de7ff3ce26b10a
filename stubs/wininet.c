/* Stand-in for winInet.dll's InternetGetConnectedState, which only Windows has.
   It answers from this machine's real state: LAN when an interface other than
   loopback is up and running, PROXY when http_proxy is set. */
#include <ifaddrs.h>
#include <net/if.h>
#include <stdlib.h>

int InternetGetConnectedState(int *flags, int reserved)
{
    struct ifaddrs *pList, *p;
    *flags = 0;
    if (getifaddrs(&pList) == 0)
    {
        for (p = pList; p != NULL; p = p->ifa_next)
        {
            if ((p->ifa_flags & (IFF_UP | IFF_RUNNING | IFF_LOOPBACK)) == (IFF_UP | IFF_RUNNING))
            {
                *flags |= 0x2; /* INTERNET_CONNECTION_LAN */
            }
        }
        freeifaddrs(pList);
    }
    if (*flags == 0)
    {
        return 0;
    }
    if (getenv("http_proxy") != NULL)
    {
        *flags |= 0x4; /* INTERNET_CONNECTION_PROXY */
    }
    return 1;
}
