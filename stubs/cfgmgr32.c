/*
 * Stand-in for Windows' cfgmgr32.dll (Plug and Play's configuration manager), built into
 * libcfgmgr32.so, which Mono finds for "cfgmgr32.dll" through LD_LIBRARY_PATH. It holds only
 * the functions that Driver calls. The devices here are the lines of the setupapi stand-in's
 * store, which every call there reads anew: the root is the only device node, and
 * reenumerating it has nothing more to find.
 */
#include <stdint.h>

#define CR_SUCCESS 0
#define CR_INVALID_POINTER 3
#define CR_INVALID_DEVNODE 5
#define CR_NO_SUCH_DEVNODE 13
#define ROOT_DEVNODE 1

uint32_t CM_Locate_DevNodeW(uint32_t *devInst, const uint16_t *deviceId, uint32_t flags)
{
	if (devInst == 0)
		return CR_INVALID_POINTER;
	if (deviceId && *deviceId)
		return CR_NO_SUCH_DEVNODE;
	*devInst = ROOT_DEVNODE;
	return CR_SUCCESS;
}

uint32_t CM_Reenumerate_DevNode(uint32_t devInst, uint32_t flags)
{
	return devInst == ROOT_DEVNODE ? CR_SUCCESS : CR_INVALID_DEVNODE;
}
