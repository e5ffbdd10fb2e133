/*
 * Stand-in for the Windows library wininet.dll, built into libwininet.so off Windows so that
 * Mono's DllImport("wininet.dll") finds it. Holds only InternetGetConnectedState: connected
 * means a network interface other than loopback is up and running.
 */
#include <ifaddrs.h>
#include <net/if.h>
#include <stddef.h>

#define INTERNET_CONNECTION_LAN 0x02

int InternetGetConnectedState(int *flags, int reserved)
{
	struct ifaddrs *list, *item;
	int connected = 0;

	(void)reserved;
	if (getifaddrs(&list) == 0)
	{
		for (item = list; item != NULL; item = item->ifa_next)
		{
			if ((item->ifa_flags & IFF_UP) && (item->ifa_flags & IFF_RUNNING) && !(item->ifa_flags & IFF_LOOPBACK))
			{
				connected = 1;
			}
		}
		freeifaddrs(list);
	}
	*flags = connected ? INTERNET_CONNECTION_LAN : 0;
	return connected;
}
