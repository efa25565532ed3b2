/* Stand-in for kernel32.dll's DuplicateHandle on this machine (Mono on Linux), where a
   WindowsIdentity token is a uid: the source handle is handed on as the duplicate. */
#include <stdint.h>

int DuplicateHandle(intptr_t sourceProcess, intptr_t sourceHandle, intptr_t targetProcess,
                    intptr_t *targetHandle, uint32_t desiredAccess, int inheritHandle, uint32_t options)
{
    *targetHandle = sourceHandle;
    return 1;
}
