/* Stand-in for the Windows shell's known-folder calls in shell32.dll, SHGetKnownFolderPath and
 * SHSetKnownFolderPath, as the agent's DirectoryProxy declares them (GUID by reference, flags,
 * token, UTF-16 path). The shell is a host program and is not rebuilt: Desktop, Documents and
 * Pictures are kept where Linux keeps a user's folders, the XDG user-dirs file
 * ${XDG_CONFIG_HOME:-$HOME/.config}/user-dirs.dirs. Mono finds this library for
 * DllImport("shell32.dll") as libshell32.so beside the calling assembly. */
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;

static const struct { GUID id; const char *key, *folder; } known[] = {
    { { 0xB4BFCC3A, 0xDB2C, 0x424C, { 0xB0, 0x29, 0x7F, 0xE9, 0x9A, 0x87, 0xC6, 0x41 } }, "XDG_DESKTOP_DIR", "Desktop" },
    { { 0xFDD39AD0, 0x238F, 0x46AF, { 0xAD, 0xB4, 0x6C, 0x85, 0x48, 0x03, 0x69, 0xC7 } }, "XDG_DOCUMENTS_DIR", "Documents" },
    { { 0x33E28130, 0x4E1E, 0x4676, { 0x83, 0x5A, 0x98, 0x39, 0x5C, 0x3B, 0xC3, 0xBB } }, "XDG_PICTURES_DIR", "Pictures" },
};

static int find(const GUID *id)
{
    for (int i = 0; i < (int)(sizeof known / sizeof known[0]); i++)
        if (memcmp(id, &known[i].id, sizeof(GUID)) == 0)
            return i;
    return -1;
}

static const char *home(void)
{
    const char *home = getenv("HOME");
    return home ? home : "";
}

/* The folder of user-dirs.dirs in dir, the file itself in file. */
static void locate(char *dir, char *file)
{
    const char *config = getenv("XDG_CONFIG_HOME");
    if (config && *config)
        snprintf(dir, PATH_MAX, "%s", config);
    else
        snprintf(dir, PATH_MAX, "%s/.config", home());
    snprintf(file, PATH_MAX, "%s/user-dirs.dirs", dir);
}

static int is_line_of(const char *line, const char *key)
{
    size_t n = strlen(key);
    return strncmp(line, key, n) == 0 && line[n] == '=';
}

static char *convert(const char *to, const char *from, const char *text, size_t length, size_t room)
{
    char *result = calloc(room, 1), *in = (char *)text, *out = result;
    size_t left = room - 4;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &in, &length, &out, &left);
    iconv_close(cd);
    return result;
}

/* The path of a line such as XDG_DOCUMENTS_DIR="$HOME/Documents", $HOME expanded, unescaped. */
static char *value_of(const char *line)
{
    const char *p = strchr(line, '=') + 1, *rest;
    if (*p == '"')
        p++;
    rest = strncmp(p, "$HOME", 5) == 0 && (p[5] == '/' || p[5] == '"') ? p + 5 : p;
    char *value = malloc(strlen(home()) + strlen(rest) + 1), *v = value;
    if (rest != p)
        v = stpcpy(v, home());
    for (; *rest && *rest != '"' && *rest != '\n'; rest++)
        *v++ = *rest == '\\' && rest[1] ? *++rest : *rest;
    *v = 0;
    return value;
}

/* A line such as XDG_DOCUMENTS_DIR="/home/ann/Documents", with the shell's escapes. */
static void write_line(FILE *out, const char *key, const char *value)
{
    fprintf(out, "%s=\"", key);
    for (const char *c = value; *c; c++)
        fprintf(out, strchr("\"\\$`", *c) ? "\\%c" : "%c", *c);
    fputs("\"\n", out);
}

int32_t SHGetKnownFolderPath(const GUID *id, uint32_t flags, void *token, uint16_t **path)
{
    int i = find(id);
    char dir[PATH_MAX], file[PATH_MAX], *line = NULL, *value = NULL;
    size_t size = 0;
    *path = NULL;
    if (i < 0)
        return E_INVALIDARG;
    locate(dir, file);
    FILE *in = fopen(file, "r");
    while (in && getline(&line, &size, in) > 0)
        if (is_line_of(line, known[i].key)) {
            free(value);
            value = value_of(line);
        }
    if (in)
        fclose(in);
    free(line);
    if (!value) {
        value = malloc(strlen(home()) + strlen(known[i].folder) + 2);
        sprintf(value, "%s/%s", home(), known[i].folder);
    }
    /* Malloc'd UTF-16, which Mono's marshaller frees once it has made the string. */
    *path = (uint16_t *)convert("UTF-16LE", "UTF-8", value, strlen(value), (strlen(value) + 2) * 2);
    free(value);
    return S_OK;
}

int32_t SHSetKnownFolderPath(const GUID *id, uint32_t flags, void *token, const uint16_t *path)
{
    int i = find(id), done = 0;
    if (i < 0)
        return E_INVALIDARG;
    size_t units = 0;
    while (path[units])
        units++;
    char dir[PATH_MAX], file[PATH_MAX], *value = convert("UTF-8", "UTF-16LE", (const char *)path, units * 2, units * 3 + 4);
    char *line = NULL, *text = NULL;
    size_t size = 0, length = 0;
    FILE *out = open_memstream(&text, &length);
    locate(dir, file);
    FILE *in = fopen(file, "r");
    while (in && getline(&line, &size, in) > 0) {
        if (!is_line_of(line, known[i].key)) {
            fputs(line, out);
            continue;
        }
        write_line(out, known[i].key, value);
        done = 1;
    }
    if (in)
        fclose(in);
    fflush(out);
    if (!done) {
        if (length && text[length - 1] != '\n')
            fputc('\n', out);
        write_line(out, known[i].key, value);
    }
    fclose(out);
    free(line);
    free(value);
    mkdir(dir, 0700);
    FILE *f = fopen(file, "w");
    int written = f && fwrite(text, 1, length, f) == length;
    if (f && fclose(f) != 0)
        written = 0;
    free(text);
    return written ? S_OK : E_FAIL;
}
