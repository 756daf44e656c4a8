/* Stand-in for Windows' Kernel32.dll: MoveFileEx, the only function of it that the library calls,
   with rename semantics as Windows documents them. */
#include <errno.h>
#include <stdio.h>
#include <sys/stat.h>
#include <unistd.h>

#define MOVEFILE_REPLACE_EXISTING 0x1
#define MOVEFILE_COPY_ALLOWED 0x2
#define MOVEFILE_DELAY_UNTIL_REBOOT 0x4

int MoveFileEx(const char *existingFileName, const char *newFileName, unsigned flags)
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
