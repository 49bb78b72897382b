/*
 * Stand-in for CopyFileEx of Windows' kernel32.dll, so that the client's copy from the network
 * share runs under Mono: SharedLib.dll.config maps kernel32.dll to this libkernel32.so. It copies
 * the file in chunks, calls the progress routine after each chunk (CALLBACK_CHUNK_FINISHED) and
 * stops, removing the new file, when the routine answers PROGRESS_CANCEL or *cancel is set.
 * On failure it answers 0 with errno set, which Mono hands on as the last error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <sys/stat.h>

typedef uint32_t (*progress_routine)(int64_t total, int64_t transferred, int64_t stream_size,
    int64_t stream_transferred, uint32_t stream, uint32_t reason, void *src, void *dst, void *data);

int CopyFileEx(const char *src, const char *dst, progress_routine progress, void *data,
    const int *cancel, uint32_t flags)
{
    static char buf[1 << 20];
    struct stat st;
    FILE *in, *out;
    int64_t done = 0;
    size_t n;
    int err = 0;

    (void)flags;
    if (stat(src, &st) != 0 || (in = fopen(src, "rb")) == NULL)
        return 0;
    if ((out = fopen(dst, "wb")) == NULL) {
        err = errno;
        fclose(in);
        errno = err;
        return 0;
    }
    while (err == 0 && (n = fread(buf, 1, sizeof buf, in)) > 0) {
        if (fwrite(buf, 1, n, out) != n)
            err = errno;
        done += n;
        if (err == 0 && ((cancel != NULL && *cancel) ||
                (progress != NULL && progress(st.st_size, done, st.st_size, done, 1, 0, NULL, NULL, data) != 0)))
            err = ECANCELED;
    }
    if (err == 0 && ferror(in))
        err = errno;
    fclose(in);
    if (fclose(out) != 0 && err == 0)
        err = errno;
    if (err != 0) {
        remove(dst);
        errno = err;
        return 0;
    }
    return 1;
}
