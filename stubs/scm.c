/* Stand-in for the Windows Service Control Manager, so that -install and -uninstall run here.
 * Built as libadvapi32.so, with libkernel32.so a link to the same library for GetLastError, so
 * both DllImport names share one state. The services are kept one a line, tab-separated (name,
 * display name, binary path, service type, start type), in the text file named by the
 * environment variable SCM_DATABASE. Only the calls that Module.cs makes are here. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef unsigned short WCHAR;

#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_DATABASE_DOES_NOT_EXIST 1065
#define ERROR_SERVICE_EXISTS 1073

static unsigned last_error;

/* A handle holds the service's name; the manager's is empty. */
typedef struct { char name[256]; } handle;

unsigned GetLastError(void) { return last_error; }

static void *fail(unsigned error)
{
    last_error = error;
    return NULL;
}

/* UTF-16 to UTF-8, into out of size n; a null string gives an empty one. */
static char *narrow(const WCHAR *s, char *out, size_t n)
{
    size_t i = 0;
    for (; s && *s && i + 4 < n; s++) {
        unsigned c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[i++] = c;
        else if (c < 0x800) out[i++] = 0xC0 | c >> 6;
        else if (c < 0x10000) out[i++] = 0xE0 | c >> 12;
        else out[i++] = 0xF0 | c >> 18;
        if (c >= 0x10000) out[i++] = 0x80 | (c >> 12 & 0x3F);
        if (c >= 0x800) out[i++] = 0x80 | (c >> 6 & 0x3F);
        if (c >= 0x80) out[i++] = 0x80 | (c & 0x3F);
    }
    out[i] = 0;
    return out;
}

/* Returns whether name has a record in the database; with out, every other record is copied
 * to out. */
static int find(const char *name, FILE *out)
{
    char line[4096];
    int found = 0;
    FILE *db = fopen(getenv("SCM_DATABASE"), "r");
    while (db && fgets(line, sizeof line, db)) {
        size_t len = strcspn(line, "\t\n");
        if (len == strlen(name) && strncasecmp(line, name, len) == 0)
            found = 1;
        else if (out)
            fputs(line, out);
    }
    if (db)
        fclose(db);
    return found;
}

static handle *open_handle(const char *name)
{
    handle *h = calloc(1, sizeof *h);
    strncpy(h->name, name, sizeof h->name - 1);
    return h;
}

handle *OpenSCManagerW(const WCHAR *machine, const WCHAR *database, unsigned access)
{
    if (!getenv("SCM_DATABASE"))
        return fail(ERROR_DATABASE_DOES_NOT_EXIST);
    return open_handle("");
}

handle *CreateServiceW(handle *manager, const WCHAR *name, const WCHAR *display, unsigned access,
                       unsigned type, unsigned start, unsigned error_control, const WCHAR *path,
                       const WCHAR *group, unsigned *tag, const WCHAR *dependencies,
                       const WCHAR *account, const WCHAR *password)
{
    char service[256], text[4096];
    FILE *db;
    narrow(name, service, sizeof service);
    if (find(service, NULL))
        return fail(ERROR_SERVICE_EXISTS);
    db = fopen(getenv("SCM_DATABASE"), "a");
    fprintf(db, "%s\t", service);
    fprintf(db, "%s\t", narrow(display, text, sizeof text));
    fprintf(db, "%s\t%u\t%u\n", narrow(path, text, sizeof text), type, start);
    fclose(db);
    return open_handle(service);
}

handle *OpenServiceW(handle *manager, const WCHAR *name, unsigned access)
{
    char service[256];
    if (!find(narrow(name, service, sizeof service), NULL))
        return fail(ERROR_SERVICE_DOES_NOT_EXIST);
    return open_handle(service);
}

int DeleteService(handle *service)
{
    const char *path = getenv("SCM_DATABASE");
    char rest[4096];
    FILE *out;
    snprintf(rest, sizeof rest, "%s.new", path);
    out = fopen(rest, "w");
    if (!find(service->name, out)) {
        fclose(out);
        remove(rest);
        fail(ERROR_SERVICE_DOES_NOT_EXIST);
        return 0;
    }
    fclose(out);
    return rename(rest, path) == 0;
}

int CloseServiceHandle(handle *object)
{
    free(object);
    return 1;
}
