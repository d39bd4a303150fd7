/*
 * Stand-in for Windows Credential Manager (advapi32.dll: CredReadW, CredWriteW, CredDeleteW,
 * CredFree), which does not exist off Windows. Built as libadvapi32.so so that Mono finds it for
 * CredentialStore's DllImports. It keeps each credential by its target name, one line each, in
 * the user's file ~/.local/share/talkterm-stubs/credentials; the text is stored as hex of its
 * UTF-16 bytes. Unlike Windows it does not encrypt anything: it is for trying TalkTerm here only.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_NOT_FOUND 1168

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIALW;

static void store_path(char *out, size_t size, int make_dirs)
{
    const char *home = getenv("HOME");
    if (!home) home = ".";
    snprintf(out, size, "%s/.local", home);
    if (make_dirs) mkdir(out, 0700);
    snprintf(out, size, "%s/.local/share", home);
    if (make_dirs) mkdir(out, 0700);
    snprintf(out, size, "%s/.local/share/talkterm-stubs", home);
    if (make_dirs) mkdir(out, 0700);
    snprintf(out, size, "%s/.local/share/talkterm-stubs/credentials", home);
}

static size_t wlen(const uint16_t *s)
{
    size_t n = 0;
    if (s) while (s[n]) n++;
    return n;
}

/* Hex of n bytes, in a new string. */
static char *to_hex(const uint8_t *bytes, size_t n)
{
    char *hex = malloc(n * 2 + 1);
    for (size_t i = 0; i < n; i++) sprintf(hex + i * 2, "%02x", bytes[i]);
    hex[n * 2] = 0;
    return hex;
}

static size_t from_hex(const char *hex, size_t len, uint8_t *out)
{
    size_t n = len / 2;
    for (size_t i = 0; i < n; i++) {
        unsigned v;
        sscanf(hex + i * 2, "%2x", &v);
        out[i] = (uint8_t)v;
    }
    return n;
}

/* Reads every line except the one for target (hex); returns the lines kept and the matching one. */
static char *read_all(const char *target_hex, char **match)
{
    char path[4096];
    store_path(path, sizeof path, 0);
    char *kept = calloc(1, 1);
    size_t kept_len = 0;
    *match = NULL;
    FILE *f = fopen(path, "r");
    if (!f) return kept;
    char *line = NULL;
    size_t cap = 0;
    ssize_t n;
    size_t tlen = strlen(target_hex);
    while ((n = getline(&line, &cap, f)) > 0) {
        if ((size_t)n > tlen && strncmp(line, target_hex, tlen) == 0 && line[tlen] == '\t') {
            free(*match);
            *match = strdup(line);
            continue;
        }
        kept = realloc(kept, kept_len + n + 1);
        memcpy(kept + kept_len, line, n);
        kept_len += n;
        kept[kept_len] = 0;
    }
    free(line);
    fclose(f);
    return kept;
}

static int write_all(const char *text, const char *extra)
{
    char path[4096], temp[4200];
    store_path(path, sizeof path, 1);
    snprintf(temp, sizeof temp, "%s.new", path);
    FILE *f = fopen(temp, "w");
    if (!f) return 0;
    chmod(temp, 0600);
    fputs(text, f);
    if (extra) fputs(extra, f);
    if (fclose(f) != 0) return 0;
    return rename(temp, path) == 0;
}

static char *target_hex(const uint16_t *target)
{
    return to_hex((const uint8_t *)target, wlen(target) * 2);
}

int CredWriteW(CREDENTIALW *cred, uint32_t flags)
{
    (void)flags;
    if (!cred || !cred->TargetName) { errno = EINVAL; return 0; }
    char *t = target_hex(cred->TargetName);
    char *u = to_hex((const uint8_t *)cred->UserName, wlen(cred->UserName) * 2);
    char *b = to_hex(cred->CredentialBlob, cred->CredentialBlobSize);
    char *match;
    char *kept = read_all(t, &match);
    size_t size = strlen(t) + strlen(u) + strlen(b) + 4;
    char *line = malloc(size);
    snprintf(line, size, "%s\t%s\t%s\n", t, u, b);
    int ok = write_all(kept, line);
    free(t); free(u); free(b); free(kept); free(match); free(line);
    if (!ok) errno = EIO;
    return ok;
}

int CredReadW(const uint16_t *target, uint32_t type, uint32_t flags, CREDENTIALW **out)
{
    (void)flags;
    *out = NULL;
    char *t = target_hex(target);
    char *match;
    char *kept = read_all(t, &match);
    free(kept);
    if (!match) { free(t); errno = ERROR_NOT_FOUND; return 0; }
    char *user = strchr(match, '\t') + 1;
    char *blob = strchr(user, '\t') + 1;
    size_t user_hex = (size_t)(blob - 1 - user);
    size_t blob_hex = strcspn(blob, "\n");
    size_t tbytes = wlen(target) * 2;
    /* One block holds the struct, the strings and the secret, so CredFree frees it all. */
    size_t size = sizeof(CREDENTIALW) + tbytes + 2 + user_hex / 2 + 2 + blob_hex / 2 + 1;
    uint8_t *block = calloc(1, size);
    CREDENTIALW *cred = (CREDENTIALW *)block;
    uint8_t *p = block + sizeof(CREDENTIALW);
    cred->Type = type;
    cred->Persist = 2;
    cred->TargetName = (uint16_t *)p;
    memcpy(p, target, tbytes);
    p += tbytes + 2;
    cred->UserName = (uint16_t *)p;
    p += from_hex(user, user_hex, p) + 2;
    cred->CredentialBlob = p;
    cred->CredentialBlobSize = (uint32_t)from_hex(blob, blob_hex, p);
    free(t);
    free(match);
    *out = cred;
    return 1;
}

int CredDeleteW(const uint16_t *target, uint32_t type, uint32_t flags)
{
    (void)type; (void)flags;
    char *t = target_hex(target);
    char *match;
    char *kept = read_all(t, &match);
    int found = match != NULL;
    if (found && !write_all(kept, NULL)) found = 0;
    free(t); free(kept); free(match);
    if (!found) errno = ERROR_NOT_FOUND;
    return found;
}

void CredFree(void *buffer)
{
    free(buffer);
}
