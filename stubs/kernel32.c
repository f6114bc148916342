/*
 * Stand-in for the one kernel32 call the program makes, GetPrivateProfileString, which reads a
 * value from an INI file (Converter.readSetting reads Voltaic.ini). Built as libkernel32.so
 * beside Voltaic.exe, where Mono looks for DllImport("kernel32").
 */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    while (isspace((unsigned char)*s))
        s++;
    size_t n = strlen(s);
    while (n > 0 && isspace((unsigned char)s[n - 1]))
        s[--n] = 0;
    return s;
}

/*
 * Copies the value of key in [section] of the file into result (at most size - 1 characters),
 * or def when the file, the section or the key is missing. Names are matched without case; a
 * value in quotes loses them. Returns the number of characters copied.
 */
unsigned GetPrivateProfileString(const char *section, const char *key, const char *def, char *result, unsigned size, const char *file)
{
    char path[1024], line[1024], *value = NULL;
    size_t i = 0;
    if (size == 0)
        return 0;
    for (; file[i] && i + 1 < sizeof path; i++)
        path[i] = file[i] == '\\' ? '/' : file[i];
    path[i] = 0;
    FILE *f = fopen(path, "r");
    if (f) {
        int in_section = 0;
        while (!value && fgets(line, sizeof line, f)) {
            char *s = trim(line);
            if (*s == '[') {
                char *end = strchr(s, ']');
                if (end)
                    *end = 0;
                in_section = strcasecmp(trim(s + 1), section) == 0;
            } else if (in_section && *s != ';' && strchr(s, '=')) {
                char *eq = strchr(s, '=');
                *eq = 0;
                if (strcasecmp(trim(s), key) == 0)
                    value = trim(eq + 1);
            }
        }
        fclose(f);
    }
    if (!value)
        value = (char *)(def ? def : "");
    size_t n = strlen(value);
    if (n >= 2 && (value[0] == '"' || value[0] == '\'') && value[n - 1] == value[0]) {
        value++;
        n -= 2;
    }
    if (n > size - 1)
        n = size - 1;
    memmove(result, value, n);
    result[n] = 0;
    return (unsigned)n;
}
