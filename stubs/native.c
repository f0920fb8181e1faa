/* Stand-in for two Windows DLLs that the program calls through DllImport; built twice, as libuser32.so
   (user32.dll) and libwintrust.so (wintrust.dll), and found by Mono on LD_LIBRARY_PATH.
   user32: SendMessage (cue banners, list view groups) does nothing and returns 0.
   wintrust: WinVerifyTrust answers TRUST_E_NOSIGNATURE (0x800B0100) for every file; the WTHelper calls return NULL. */
#include <stddef.h>
#include <stdint.h>

intptr_t SendMessageW(void *h, int msg, intptr_t w, intptr_t l) { return 0; }
intptr_t SendMessageA(void *h, int msg, intptr_t w, intptr_t l) { return 0; }
intptr_t SendMessage(void *h, int msg, intptr_t w, intptr_t l) { return 0; }

int32_t WinVerifyTrust(void *hwnd, void *action, void *data) { return (int32_t)0x800B0100u; }
void *WTHelperProvDataFromStateData(void *state) { return NULL; }
void *WTHelperGetProvSignerFromChain(void *prov, uint32_t signer, int counter, uint32_t idx) { return NULL; }
void *WTHelperGetProvCertFromChain(void *signer, uint32_t idx) { return NULL; }
