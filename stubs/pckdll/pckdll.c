/*
 * Stand-in for WinPCK's pckdll.dll, built where WinPCK's library can't be had (the build outside
 * Windows). It is not WinPCK and does not read real .pck files: its archive format is its own.
 * It exports the two functions that the launcher's WinPckInterop declares, cdecl, with UTF-16
 * strings, returning 0 for success.
 *
 * Pack format: the 8 bytes "DLXPCK01", then for each entry a 32-bit little-endian name length,
 * the UTF-8 name, a 64-bit little-endian data length and the data. No compression.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#if defined(_WIN32)
#define EXPORT __declspec(dllexport)
#else
#define EXPORT __attribute__((visibility("default")))
#endif

enum { OK = 0, ERR_NO_PACK = 1, ERR_NO_ENTRY = 2, ERR_READ = 3, ERR_WRITE = 4 };

static const char MAGIC[8] = { 'D', 'L', 'X', 'P', 'C', 'K', '0', '1' };

typedef struct { char *name; unsigned char *data; uint64_t size; } entry;
typedef struct { entry *items; size_t count; } pack;

/* .NET hands CharSet.Unicode strings over as UTF-16 whatever the size of wchar_t here. */
static char *utf8_from_utf16(const uint16_t *text)
{
    size_t length = 0, used = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) out[used++] = (char)c;
        else if (c < 0x800) { out[used++] = (char)(0xC0 | c >> 6); out[used++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[used++] = (char)(0xE0 | c >> 12); out[used++] = (char)(0x80 | (c >> 6 & 0x3F)); out[used++] = (char)(0x80 | (c & 0x3F)); }
        else { out[used++] = (char)(0xF0 | c >> 18); out[used++] = (char)(0x80 | (c >> 12 & 0x3F)); out[used++] = (char)(0x80 | (c >> 6 & 0x3F)); out[used++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[used] = 0;
    return out;
}

static int read_file(const char *path, unsigned char **data, uint64_t *size)
{
    FILE *file = fopen(path, "rb");
    if (!file) return 0;
    long length = fseek(file, 0, SEEK_END) == 0 ? ftell(file) : -1;
    *data = length >= 0 ? malloc((size_t)length + 1) : NULL;
    int ok = *data && fseek(file, 0, SEEK_SET) == 0 && fread(*data, 1, (size_t)length, file) == (size_t)length;
    fclose(file);
    if (!ok) { free(*data); *data = NULL; return 0; }
    *size = (uint64_t)length;
    return 1;
}

static uint64_t read_le(const unsigned char *bytes, int count)
{
    uint64_t value = 0;
    for (int i = count - 1; i >= 0; i--) value = value << 8 | bytes[i];
    return value;
}

static void write_le(FILE *file, uint64_t value, int count)
{
    for (int i = 0; i < count; i++) fputc((int)(value >> (8 * i) & 0xFF), file);
}

static void free_pack(pack *p)
{
    for (size_t i = 0; i < p->count; i++) { free(p->items[i].name); free(p->items[i].data); }
    free(p->items);
    p->items = NULL;
    p->count = 0;
}

/* Returns OK, ERR_NO_PACK for a missing file or one that is not a pack, or ERR_READ. */
static int load_pack(const char *path, pack *p)
{
    unsigned char *bytes;
    uint64_t size, at = sizeof MAGIC;
    p->items = NULL;
    p->count = 0;
    if (!read_file(path, &bytes, &size)) return ERR_NO_PACK;
    if (size < sizeof MAGIC || memcmp(bytes, MAGIC, sizeof MAGIC) != 0) { free(bytes); return ERR_NO_PACK; }
    while (at < size) {
        if (size - at < 4) goto broken;
        uint64_t name_length = read_le(bytes + at, 4);
        at += 4;
        if (size - at < name_length + 8) goto broken;
        uint64_t data_length = read_le(bytes + at + name_length, 8);
        if (size - at - name_length - 8 < data_length) goto broken;
        entry *grown = realloc(p->items, (p->count + 1) * sizeof *grown);
        if (!grown) goto broken;
        p->items = grown;
        entry *e = &p->items[p->count++];
        e->name = malloc(name_length + 1);
        e->data = malloc(data_length + 1);
        e->size = data_length;
        if (!e->name || !e->data) goto broken;
        memcpy(e->name, bytes + at, name_length);
        e->name[name_length] = 0;
        memcpy(e->data, bytes + at + name_length + 8, data_length);
        at += name_length + 8 + data_length;
    }
    free(bytes);
    return OK;
broken:
    free(bytes);
    free_pack(p);
    return ERR_READ;
}

/* Writes beside the pack first, so a failed write leaves the old pack whole. */
static int save_pack(const char *path, const pack *p)
{
    char *temporary = malloc(strlen(path) + 6);
    if (!temporary) return ERR_WRITE;
    strcpy(temporary, path);
    strcat(temporary, ".part");
    FILE *file = fopen(temporary, "wb");
    int ok = file != NULL;
    if (ok) {
        fwrite(MAGIC, 1, sizeof MAGIC, file);
        for (size_t i = 0; i < p->count; i++) {
            size_t name_length = strlen(p->items[i].name);
            write_le(file, name_length, 4);
            fwrite(p->items[i].name, 1, name_length, file);
            write_le(file, p->items[i].size, 8);
            fwrite(p->items[i].data, 1, (size_t)p->items[i].size, file);
        }
        ok = !ferror(file);
        ok = fclose(file) == 0 && ok;
    }
    ok = ok && rename(temporary, path) == 0;
    if (!ok) remove(temporary);
    free(temporary);
    return ok ? OK : ERR_WRITE;
}

static const char *base_name(const char *path)
{
    const char *name = path;
    for (const char *c = path; *c; c++)
        if (*c == '/' || *c == '\\') name = c + 1;
    return name;
}

EXPORT int do_ExtractPartFiles(const uint16_t *source_pck, const uint16_t *destination_directory, const uint16_t *file_to_extract)
{
    char *pck = utf8_from_utf16(source_pck), *directory = utf8_from_utf16(destination_directory), *name = utf8_from_utf16(file_to_extract);
    pack p;
    int result = pck && directory && name ? load_pack(pck, &p) : ERR_READ;
    if (result == OK) {
        result = ERR_NO_ENTRY;
        for (size_t i = 0; i < p.count; i++) {
            if (strcmp(p.items[i].name, name) != 0) continue;
            char *target = malloc(strlen(directory) + strlen(name) + 2);
            FILE *file = target ? fopen(strcat(strcat(strcpy(target, directory), "/"), base_name(name)), "wb") : NULL;
            int ok = file && fwrite(p.items[i].data, 1, (size_t)p.items[i].size, file) == p.items[i].size;
            if (file) ok = fclose(file) == 0 && ok;
            free(target);
            result = ok ? OK : ERR_WRITE;
            break;
        }
        free_pack(&p);
    }
    free(pck);
    free(directory);
    free(name);
    return result;
}

/* The entry is named after the source file, inside path_in_pck when that is not empty. */
EXPORT int do_AddFileToPckFile(const uint16_t *source_file, const uint16_t *destination_pck, const uint16_t *path_in_pck, int compression_level)
{
    (void)compression_level;
    char *source = utf8_from_utf16(source_file), *pck = utf8_from_utf16(destination_pck), *folder = utf8_from_utf16(path_in_pck);
    unsigned char *data = NULL;
    uint64_t size = 0;
    pack p = { NULL, 0 };
    char *name = source && folder ? malloc(strlen(folder) + strlen(source) + 2) : NULL;
    int result = name && pck && read_file(source, &data, &size) ? OK : ERR_READ;
    if (result == OK) {
        strcpy(name, folder);
        if (*folder) strcat(name, "\\");
        strcat(name, base_name(source));
        result = load_pack(pck, &p);
        if (result == ERR_NO_PACK) {
            FILE *existing = fopen(pck, "rb");
            /* A missing pack is created; a file that is not a pack is left alone. */
            if (existing) fclose(existing);
            else result = OK;
        }
    }
    if (result == OK) {
        size_t i = 0;
        while (i < p.count && strcmp(p.items[i].name, name) != 0) i++;
        entry *grown = i < p.count ? p.items : realloc(p.items, (p.count + 1) * sizeof *grown);
        if (!grown) result = ERR_WRITE;
        else {
            p.items = grown;
            if (i == p.count) { p.items[p.count].name = name; p.items[p.count++].data = NULL; name = NULL; }
            free(p.items[i].data);
            p.items[i].data = data;
            p.items[i].size = size;
            data = NULL;
            result = save_pack(pck, &p);
        }
    }
    free_pack(&p);
    free(data);
    free(name);
    free(source);
    free(pck);
    free(folder);
    return result;
}
