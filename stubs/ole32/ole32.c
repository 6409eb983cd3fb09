/* Stand-in for the COM runtime's CoRegisterMessageFilter (ole32.dll), which Mono has not got.
   It keeps one message filter registered for the process, as COM does, and hands back the one
   it replaces. Built as libole32.so beside VSToolboxInstaller.exe, where Mono finds "ole32.dll". */

typedef struct Unknown Unknown;

struct UnknownVtbl
{
    long (*QueryInterface)(Unknown *self, const void *iid, void **object);
    unsigned long (*AddRef)(Unknown *self);
    unsigned long (*Release)(Unknown *self);
};

struct Unknown
{
    struct UnknownVtbl *lpVtbl;
};

static Unknown *registered;

int CoRegisterMessageFilter(Unknown *newFilter, Unknown **oldFilter)
{
    // The filter kept is held by a reference of its own; the one replaced goes to the caller with
    // the reference that was held on it.
    if (newFilter)
    {
        newFilter->lpVtbl->AddRef(newFilter);
    }
    *oldFilter = registered;
    registered = newFilter;
    return 0;
}
