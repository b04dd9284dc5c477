/* Stand-in for Windows' winmm.dll on Linux, not a sound device: mciSendString understands the MCI
   command strings that the mod's Mci class sends and, in place of sound, writes each command it
   carries out to standard error. Built by gcc as
   libwinmm.dll.so, the name .NET on Linux loads for DllImport("winmm.dll"). */
#include <stdio.h>
#include <string.h>

#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_INVALID_FILE 296

/* The one alias that is open, as the mod opens one sound; empty when none is. */
static char opened[64];

/* A file opens only if it exists and starts as a RIFF/WAVE file. */
static int open_wave(const char *path, const char *alias)
{
    char head[12];
    FILE *f = fopen(path, "rb");
    if (!f) return MCIERR_FILE_NOT_FOUND;
    size_t n = fread(head, 1, sizeof head, f);
    fclose(f);
    if (n < 12 || memcmp(head, "RIFF", 4) != 0 || memcmp(head + 8, "WAVE", 4) != 0) return MCIERR_INVALID_FILE;
    if (opened[0]) return MCIERR_DUPLICATE_ALIAS;
    snprintf(opened, sizeof opened, "%s", alias);
    return 0;
}

int mciSendString(const char *command, char *ret, unsigned ret_len, void *callback)
{
    char path[4096], alias[64];
    int volume;
    (void)callback;
    if (ret && ret_len) ret[0] = 0;
    if (sscanf(command, "open \"%4095[^\"]\" type waveaudio alias %63s", path, alias) == 2)
    {
        int err = open_wave(path, alias);
        if (!err) fprintf(stderr, "winmm: %s\n", command);
        return err;
    }
    if (sscanf(command, "setaudio %63s volume to %d", alias, &volume) == 2 ||
        sscanf(command, "play %63s from 0", alias) == 1 ||
        sscanf(command, "close %63s", alias) == 1)
    {
        if (!opened[0] || strcmp(opened, alias) != 0) return MCIERR_INVALID_DEVICE_NAME;
        if (strncmp(command, "close", 5) == 0) opened[0] = 0;
        fprintf(stderr, "winmm: %s\n", command);
        return 0;
    }
    return MCIERR_UNRECOGNIZED_COMMAND;
}
