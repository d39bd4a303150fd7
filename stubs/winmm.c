/*
 * Stand-in for Windows' sound device (winmm.dll mciSendString), which does not exist off Windows.
 * Built as libwinmm.so so that Mono finds it for Sounds' DllImport. It plays no audio. It
 * understands the commands Sounds sends: "open \"FILE\" ... alias A" fails with
 * MCIERR_FILE_NOT_FOUND (275) when the file is missing and otherwise remembers the alias;
 * "setaudio A volume to N" remembers the volume; "play A" records one line, the file and the
 * volume, in the user's ~/.local/share/talkterm-stubs/sounds.log; "close A" forgets the alias.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_INVALID_DEVICE_NAME 263
#define SLOTS 16

static struct { char alias[64]; char file[4096]; int volume; int used; } open_sounds[SLOTS];

static int find(const char *alias)
{
    for (int i = 0; i < SLOTS; i++)
        if (open_sounds[i].used && strcmp(open_sounds[i].alias, alias) == 0) return i;
    return -1;
}

/* UTF-16 to UTF-8 (characters outside the BMP are not expected in these commands). */
static void narrow(const uint16_t *in, char *out, size_t size)
{
    size_t o = 0;
    for (; *in && o + 4 < size; in++) {
        uint16_t c = *in;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | (c >> 6)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xE0 | (c >> 12)); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

static void record(const char *file, int volume)
{
    const char *home = getenv("HOME");
    char path[4096];
    snprintf(path, sizeof path, "%s/.local", home ? home : ".");
    mkdir(path, 0700);
    strncat(path, "/share", sizeof path - strlen(path) - 1);
    mkdir(path, 0700);
    strncat(path, "/talkterm-stubs", sizeof path - strlen(path) - 1);
    mkdir(path, 0700);
    strncat(path, "/sounds.log", sizeof path - strlen(path) - 1);
    FILE *f = fopen(path, "a");
    if (!f) return;
    fprintf(f, "play \"%s\" volume %d\n", file, volume);
    fclose(f);
}

int mciSendStringW(const uint16_t *command, uint16_t *ret, int ret_len, void *callback)
{
    (void)ret; (void)ret_len; (void)callback;
    char cmd[8192], alias[64], file[4096];
    int volume, i;
    narrow(command, cmd, sizeof cmd);
    if (sscanf(cmd, "open \"%4095[^\"]\" type %*s alias %63s", file, alias) == 2) {
        if (access(file, R_OK) != 0) return MCIERR_FILE_NOT_FOUND;
        for (i = 0; i < SLOTS && open_sounds[i].used; i++) ;
        if (i == SLOTS) i = 0;
        snprintf(open_sounds[i].alias, sizeof open_sounds[i].alias, "%s", alias);
        snprintf(open_sounds[i].file, sizeof open_sounds[i].file, "%s", file);
        open_sounds[i].volume = 1000;
        open_sounds[i].used = 1;
        return 0;
    }
    if (sscanf(cmd, "setaudio %63s volume to %d", alias, &volume) == 2) {
        if ((i = find(alias)) < 0) return MCIERR_INVALID_DEVICE_NAME;
        open_sounds[i].volume = volume;
        return 0;
    }
    if (sscanf(cmd, "play %63s", alias) == 1) {
        if ((i = find(alias)) < 0) return MCIERR_INVALID_DEVICE_NAME;
        record(open_sounds[i].file, open_sounds[i].volume);
        return 0;
    }
    if (sscanf(cmd, "close %63s", alias) == 1) {
        if ((i = find(alias)) < 0) return MCIERR_INVALID_DEVICE_NAME;
        open_sounds[i].used = 0;
        return 0;
    }
    return MCIERR_INVALID_DEVICE_NAME;
}

int mciSendString(const uint16_t *command, uint16_t *ret, int ret_len, void *callback)
{
    return mciSendStringW(command, ret, ret_len, callback);
}
