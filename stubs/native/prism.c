// Stand-in for the screen-reader library the mod opens from its folder as prism.dll
// (Components/Voice/PrismOutput.cs names its exports). With no screen reader here, each line is
// printed to standard output, "[speech] text" or "[braille] text", and kept until a test takes
// it with prism_standin_take (the last 64 KiB of them).
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define KEEP_AT_MOST 65536

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char *kept;
static size_t kept_length;

static int say(const char *kind, const char *text)
{
    if (!text) return 0;
    pthread_mutex_lock(&lock);
    printf("[%s] %s\n", kind, text);
    fflush(stdout);
    size_t n = strlen(kind) + strlen(text) + 4;
    char *grown = realloc(kept, kept_length + n + 1);
    if (grown)
    {
        kept = grown;
        kept_length += (size_t)sprintf(kept + kept_length, "[%s] %s\n", kind, text);
    }
    if (kept_length > KEEP_AT_MOST)
    {
        char *from = memchr(kept + kept_length - KEEP_AT_MOST, '\n', KEEP_AT_MOST);
        size_t drop = from ? (size_t)(from + 1 - kept) : kept_length;
        memmove(kept, kept + drop, kept_length - drop);
        kept_length -= drop;
    }
    pthread_mutex_unlock(&lock);
    return 1;
}

int prism_init(int windows_voice) { (void)windows_voice; return 1; }

int prism_output(const char *utf8, int interrupt) { (void)interrupt; return say("speech", utf8); }

int prism_braille(const char *utf8) { return say("braille", utf8); }

int prism_stop(void) { return 1; }

void prism_set_windows_voice(int on) { (void)on; }

const char *prism_name(void) { return "console (stand-in)"; }

/// For tests: copies the lines kept so far, one a line, into buffer (NUL-ended), forgets what it
/// copied, and returns its length in bytes.
int prism_standin_take(char *buffer, int size)
{
    if (!buffer || size <= 0) return 0;
    pthread_mutex_lock(&lock);
    size_t n = kept_length < (size_t)size - 1 ? kept_length : (size_t)size - 1;
    if (n)
    {
        memcpy(buffer, kept, n);
        memmove(kept, kept + n, kept_length - n);
    }
    buffer[n] = 0;
    kept_length -= n;
    pthread_mutex_unlock(&lock);
    return (int)n;
}
