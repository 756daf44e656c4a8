/* Stand-in for Windows' Kernel32.dll: MoveFileExW, the only function of it that the library calls,
   with rename semantics as Windows documents them. */
#include <errno.h>
#include <iconv.h>
#include <stdio.h>
#include <sys/stat.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_COPY_ALLOWED 0x2
#define MOVEFILE_DELAY_UNTIL_REBOOT 0x4

static int MoveFileEx(const char *existingFileName, const char *newFileName, unsigned flags)
{
    struct stat st;
    FILE *in, *out;
    char buffer[65536];
    size_t n;
    int ok = 1;

    /* No reboot comes here: a file marked for deletion at reboot is deleted now. */
    if (newFileName == NULL)
        return (flags & MOVEFILE_DELAY_UNTIL_REBOOT) && unlink(existingFileName) == 0;
    if (!(flags & MOVEFILE_REPLACE_EXISTING) && stat(newFileName, &st) == 0)
        return 0;
    if (rename(existingFileName, newFileName) == 0)
        return 1;
    if (!(flags & MOVEFILE_COPY_ALLOWED) || errno != EXDEV || (in = fopen(existingFileName, "rb")) == NULL)
        return 0;
    if ((out = fopen(newFileName, "wb")) == NULL)
    {
        fclose(in);
        return 0;
    }
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
        ok &= fwrite(buffer, 1, n, out) == n;
    ok &= !ferror(in);
    fclose(in);
    ok &= fclose(out) == 0;
    return ok && unlink(existingFileName) == 0;
}

/* The library passes its paths as UTF-16; the file system here takes UTF-8. */
static const char *ToUtf8(const unsigned short *path, char *buffer, size_t size)
{
    char *in = (char *)path, *out = buffer;
    size_t inLeft = 0, outLeft = size - 1;
    iconv_t cd;

    if (path == NULL)
        return NULL;
    while (path[inLeft])
        inLeft++;
    inLeft *= 2;
    cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    *out = 0;
    return buffer;
}

int MoveFileExW(const unsigned short *existingFileName, const unsigned short *newFileName, unsigned flags)
{
    char existing[4096], target[4096];

    return MoveFileEx(ToUtf8(existingFileName, existing, sizeof existing),
                      ToUtf8(newFileName, target, sizeof target), flags);
}
