/*
 * Stand-in for the Windows shell's Recycle Bin: shell32.dll's SHQueryRecycleBinW and
 * SHEmptyRecycleBinW, working on the desktop Trash ($XDG_DATA_HOME/Trash, else
 * $HOME/.local/share/Trash). Mono maps DllImport "shell32.dll" to this library, built by test.sh:
 *   gcc -shared -fPIC -O2 -o stubs/libshell32.so stubs/shell32.c
 * Size is the sum of the regular files under Trash/files, items are its top-level entries;
 * emptying removes everything under Trash/files and Trash/info. The root path (null = all
 * drives), window and flags are accepted and ignored: there is one Trash and no UI.
 */
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define E_INVALIDARG ((int32_t)0x80070057)

/* x86_64 Windows layout: 4 bytes of padding after cbSize, 24 bytes in all. */
typedef struct {
    uint32_t cbSize;
    int64_t i64Size;
    int64_t i64NumItems;
} SHQUERYRBINFO;

/* Trash/<sub> into out; 0 when neither XDG_DATA_HOME nor HOME is set. */
static int trash_path(const char *sub, char *out, size_t size) {
    const char *data = getenv("XDG_DATA_HOME");
    const char *home = getenv("HOME");
    int n;
    if (data && *data) n = snprintf(out, size, "%s/Trash/%s", data, sub);
    else if (home && *home) n = snprintf(out, size, "%s/.local/share/Trash/%s", home, sub);
    else return 0;
    return n > 0 && (size_t)n < size;
}

/*
 * Walks what is under dir (links not followed): adds regular file sizes to *bytes and top-level
 * entries to *items (either may be NULL), and with erase set removes every entry. Returns the
 * number of entries that could not be read or removed; a missing dir counts as empty, and the
 * query reports what it could read.
 */
static int walk(const char *dir, int erase, int64_t *bytes, int64_t *items) {
    DIR *d = opendir(dir);
    struct dirent *e;
    int failed = 0;
    if (!d) return 0;
    while ((e = readdir(d)) != NULL) {
        char path[PATH_MAX];
        struct stat st;
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        if (items) (*items)++;
        if (snprintf(path, sizeof path, "%s/%s", dir, e->d_name) >= (int)sizeof path || lstat(path, &st) != 0) { failed++; continue; }
        if (S_ISDIR(st.st_mode)) {
            failed += walk(path, erase, bytes, NULL);
            if (erase && rmdir(path) != 0) failed++;
        } else {
            if (S_ISREG(st.st_mode) && bytes) *bytes += st.st_size;
            if (erase && unlink(path) != 0) failed++;
        }
    }
    closedir(d);
    return failed;
}

int32_t SHQueryRecycleBinW(const uint16_t *root, SHQUERYRBINFO *info) {
    char files[PATH_MAX];
    (void)root;
    if (!info || info->cbSize != sizeof(SHQUERYRBINFO)) return E_INVALIDARG;
    info->i64Size = 0;
    info->i64NumItems = 0;
    if (!trash_path("files", files, sizeof files)) return E_FAIL;
    walk(files, 0, &info->i64Size, &info->i64NumItems);
    return S_OK;
}

int32_t SHEmptyRecycleBinW(void *hwnd, const uint16_t *root, unsigned flags) {
    char files[PATH_MAX], info[PATH_MAX];
    (void)hwnd; (void)root; (void)flags;
    if (!trash_path("files", files, sizeof files) || !trash_path("info", info, sizeof info)) return E_FAIL;
    return walk(files, 1, NULL, NULL) + walk(info, 1, NULL, NULL) ? E_FAIL : S_OK;
}
