/*
 * STAND-IN for the Windows functions the elevate credential provider calls (credui, secur32, ole32),
 * which don't exist here. Built (Directory.Build.targets) as libcredui.so, libsecur32.dll.so and
 * libole32.dll.so beside the program, the names Mono tries for DllImport("credui"), ("secur32.dll")
 * and ("ole32.dll").
 *
 * CredPackAuthenticationBuffer packs "DOMAIN\user" and the password as a KERB_INTERACTIVE_LOGON
 * (MessageType 2, then the domain, user and password UNICODE_STRINGs whose buffers are offsets from
 * the start of the block, followed by the UTF-16 text), with the two-call sizing Windows uses.
 * LsaLookupAuthenticationPackage knows the usual packages by name.
 */
#include <stdint.h>
#include <string.h>

typedef struct { uint16_t Length; uint16_t MaximumLength; uint32_t pad; uint64_t Buffer; } UNICODE_STRING64;
typedef struct { uint32_t MessageType; uint32_t pad; UNICODE_STRING64 LogonDomainName, UserName, Password; } KERB_INTERACTIVE_LOGON64;
typedef struct { uint16_t Length; uint16_t MaximumLength; const char *Buffer; } LSA_STRING;

static size_t wlen(const uint16_t *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static void put(uint8_t *block, size_t *offset, UNICODE_STRING64 *us, const uint16_t *text, size_t chars)
{
    us->Length = us->MaximumLength = (uint16_t)(chars * 2);
    us->Buffer = *offset;
    memcpy(block + *offset, text, chars * 2);
    *offset += chars * 2;
}

int CredPackAuthenticationBuffer(int flags, const uint16_t *user, const uint16_t *password, uint8_t *packed, int *size)
{
    (void)flags;
    size_t all = wlen(user), slash = all, pass = wlen(password);
    for (size_t i = 0; i < all; i++) if (user[i] == '\\') { slash = i; break; }
    size_t domain = slash < all ? slash : 0;
    const uint16_t *name = slash < all ? user + slash + 1 : user;
    size_t namelen = slash < all ? all - slash - 1 : all;
    size_t need = sizeof(KERB_INTERACTIVE_LOGON64) + 2 * (domain + namelen + pass);
    if (packed == 0 || *size < (int)need) { *size = (int)need; return 0; }

    KERB_INTERACTIVE_LOGON64 head = { 2, 0 };
    size_t offset = sizeof head;
    put(packed, &offset, &head.LogonDomainName, user, domain);
    put(packed, &offset, &head.UserName, name, namelen);
    put(packed, &offset, &head.Password, password, pass);
    memcpy(packed, &head, sizeof head);
    *size = (int)need;
    return 1;
}

uint32_t LsaConnectUntrusted(void **handle) { *handle = (void *)1; return 0; }

uint32_t LsaLookupAuthenticationPackage(void *handle, LSA_STRING *name, uint32_t *package)
{
    static const char *packages[] = { "Negotiate", "MICROSOFT_AUTHENTICATION_PACKAGE_V1_0", "Kerberos" };
    (void)handle;
    for (uint32_t i = 0; i < sizeof packages / sizeof *packages; i++)
        if (strlen(packages[i]) == name->Length && memcmp(packages[i], name->Buffer, name->Length) == 0) { *package = i; return 0; }
    return 0xC00000FEu; /* STATUS_NO_SUCH_PACKAGE */
}

uint32_t LsaDeregisterLogonProcess(void *handle) { (void)handle; return 0; }

int32_t CoInitializeEx(void *reserved, uint32_t model) { (void)reserved; (void)model; return 0; }

void CoUninitialize(void) { }
