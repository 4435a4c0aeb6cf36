/* Stand-in for the Windows DLLs user32, shell32 and kernel32, which a Linux machine lacks.
 * Built as libuser32.so, libshell32.so and libkernel32.so, so that Mono finds the functions
 * that RhythmAssist calls. Strings are UTF-16, as Mono passes them for CharSet.Unicode. */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t wchar16;

/* The same name gives the same id in 0xC000 to 0xFFFF in every process (FNV-1a hash). */
unsigned int RegisterWindowMessageW(const wchar16 *name)
{
    uint32_t hash = 2166136261u;
    for (; *name; name++)
        hash = (hash ^ *name) * 16777619u;
    return 0xC000 + hash % 0x4000;
}

/* No window broadcast crosses processes here, so posting always fails. */
int PostMessage(void *window, unsigned int message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

/* No key press reaches a window here; registering and unregistering succeed. */
int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int key)
{
    return 1;
}

int UnregisterHotKey(void *window, int id)
{
    return 1;
}

static int blank(wchar16 c)
{
    return c == ' ' || c == '\t';
}

/* Splits a command line by the Windows rules into one block that holds the pointer array and
 * the strings; LocalFree releases it. */
wchar16 **CommandLineToArgvW(const wchar16 *line, int *count)
{
    size_t length = 0;
    while (line[length])
        length++;
    wchar16 **argv = malloc((length + 2) * sizeof(wchar16 *) + (2 * length + 2) * sizeof(wchar16));
    if (!argv)
        return NULL;
    wchar16 *out = (wchar16 *)(argv + length + 2);
    int argc = 0, quoted = 0;
    const wchar16 *p = line;
    /* The program name: backslashes are literal and quotes only group. */
    argv[argc++] = out;
    for (; *p && (quoted || !blank(*p)); p++) {
        if (*p == '"')
            quoted = !quoted;
        else
            *out++ = *p;
    }
    *out++ = 0;
    for (;;) {
        while (blank(*p))
            p++;
        if (!*p)
            break;
        argv[argc++] = out;
        quoted = 0;
        while (*p && (quoted || !blank(*p))) {
            size_t slashes = 0;
            while (*p == '\\') {
                slashes++;
                p++;
            }
            if (*p == '"') {
                for (size_t i = 0; i < slashes / 2; i++)
                    *out++ = '\\';
                if (slashes % 2)
                    *out++ = '"';
                else
                    quoted = !quoted;
                p++;
            } else {
                for (size_t i = 0; i < slashes; i++)
                    *out++ = '\\';
                if (*p && (quoted || !blank(*p)))
                    *out++ = *p++;
            }
        }
        *out++ = 0;
    }
    argv[argc] = NULL;
    *count = argc;
    return argv;
}

void *LocalFree(void *block)
{
    free(block);
    return NULL;
}
