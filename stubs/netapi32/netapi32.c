/*
 * Stand-in for the Windows library netapi32.dll: the local-account calls that Account.cs makes,
 * working on the account records $windir/users/<name> of the stand-in Windows machine (one
 * Key=Value line a field; the UF_* flags in UserFlags=<decimal>). Built by gcc to
 * libnetapi32.so beside the program, where Mono finds it for "netapi32.dll".
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define NERR_Success 0
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_LEVEL 124
#define NERR_UserNotFound 2221

#define USER_PRIV_USER 1

typedef uint16_t WCHAR;

typedef struct {
    WCHAR *usri1_name;
    WCHAR *usri1_password;
    uint32_t usri1_password_age;
    uint32_t usri1_priv;
    WCHAR *usri1_home_dir;
    WCHAR *usri1_comment;
    uint32_t usri1_flags;
    WCHAR *usri1_script_path;
} USER_INFO_1;

static size_t wide_length(const WCHAR *s)
{
    size_t n = 0;
    while (s[n] != 0)
        n++;
    return n;
}

/* The record's path of a UTF-16 account name, the name written as UTF-8. */
static void user_path(const WCHAR *user, char *path, size_t size)
{
    const char *windir = getenv("windir");
    size_t n = (size_t)snprintf(path, size, "%s/users/", windir ? windir : "");
    for (; *user != 0 && n + 4 < size; user++) {
        if (*user < 0x80) {
            path[n++] = (char)*user;
        } else if (*user < 0x800) {
            path[n++] = (char)(0xC0 | (*user >> 6));
            path[n++] = (char)(0x80 | (*user & 0x3F));
        } else {
            path[n++] = (char)(0xE0 | (*user >> 12));
            path[n++] = (char)(0x80 | ((*user >> 6) & 0x3F));
            path[n++] = (char)(0x80 | (*user & 0x3F));
        }
    }
    path[n] = 0;
}

/* The whole record, or NULL when the account does not exist. */
static char *read_record(const char *path)
{
    FILE *f = fopen(path, "rb");
    char *text;
    long size;
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    text = calloc(1, (size_t)size + 1);
    if (fread(text, 1, (size_t)size, f) != (size_t)size) {
        free(text);
        text = NULL;
    }
    fclose(f);
    return text;
}

/* The record's line "UserFlags=...", or NULL. */
static char *flags_line(char *record)
{
    char *line = record;
    while (line != NULL && *line != 0) {
        if (strncmp(line, "UserFlags=", 10) == 0)
            return line;
        line = strchr(line, '\n');
        if (line != NULL)
            line++;
    }
    return NULL;
}

uint32_t NetUserDel(const WCHAR *server_name, const WCHAR *user_name)
{
    char path[4096];
    (void)server_name;
    user_path(user_name, path, sizeof path);
    if (unlink(path) == 0)
        return NERR_Success;
    return errno == ENOENT ? NERR_UserNotFound : ERROR_ACCESS_DENIED;
}

uint32_t NetUserGetInfo(const WCHAR *server_name, const WCHAR *user_name, uint32_t level, void **buffer)
{
    char path[4096];
    char *record, *line;
    size_t name_size = (wide_length(user_name) + 1) * sizeof(WCHAR);
    USER_INFO_1 *info;
    (void)server_name;
    *buffer = NULL;
    if (level != 1)
        return ERROR_INVALID_LEVEL;
    user_path(user_name, path, sizeof path);
    record = read_record(path);
    if (record == NULL)
        return NERR_UserNotFound;

    /* One block, so that NetApiBufferFree frees the name with the structure. */
    info = calloc(1, sizeof *info + name_size);
    info->usri1_name = (WCHAR *)(info + 1);
    memcpy(info->usri1_name, user_name, name_size);
    info->usri1_priv = USER_PRIV_USER;
    line = flags_line(record);
    if (line != NULL)
        info->usri1_flags = (uint32_t)strtoul(line + 10, NULL, 10);
    free(record);
    *buffer = info;
    return NERR_Success;
}

/* Only level 1008 (USER_INFO_1008: the flags alone) is stood in. */
uint32_t NetUserSetInfo(const WCHAR *server_name, const WCHAR *user_name, uint32_t level, const uint8_t *buffer, uint32_t *error_index)
{
    char path[4096];
    char *record, *line, *rest;
    uint32_t flags;
    FILE *f;
    (void)server_name;
    (void)error_index;
    if (level != 1008)
        return ERROR_INVALID_LEVEL;
    user_path(user_name, path, sizeof path);
    record = read_record(path);
    if (record == NULL)
        return NERR_UserNotFound;
    memcpy(&flags, buffer, sizeof flags);

    f = fopen(path, "wb");
    if (f == NULL) {
        free(record);
        return ERROR_ACCESS_DENIED;
    }
    line = flags_line(record);
    if (line == NULL) {
        fputs(record, f);
        if (*record != 0 && record[strlen(record) - 1] != '\n')
            fputc('\n', f);
        fprintf(f, "UserFlags=%u\n", flags);
    } else {
        rest = strchr(line, '\n');
        fwrite(record, 1, (size_t)(line - record), f);
        fprintf(f, "UserFlags=%u\n", flags);
        if (rest != NULL)
            fputs(rest + 1, f);
    }
    fclose(f);
    free(record);
    return NERR_Success;
}

uint32_t NetApiBufferFree(void *buffer)
{
    free(buffer);
    return NERR_Success;
}
