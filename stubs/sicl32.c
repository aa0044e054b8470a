/* Stand-in for the vendor's SICL library and the instrument behind it, built into libsicl32.so off
 * Windows. Only the functions that Usb488SiclWrapper calls. The address given to iopen is the path
 * of a plain text file that plays the instrument: its first number is the status byte, read afresh
 * on every ireadstb; iclear appends a line DCL; iwrite appends the bytes written and a line end.
 * A file that can't be opened is a device that can't be reached: errors are errno and strerror. */
#include <errno.h>
#include <fcntl.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static int last_error;

static int fail(void)
{
    last_error = errno;
    return last_error;
}

/* A session is the file's descriptor plus one, so that 0 means failure. */
int iopen(const char *addr)
{
    int fd = open(addr, O_RDWR | O_APPEND);
    if (fd < 0)
    {
        fail();
        return 0;
    }
    return fd + 1;
}

int igeterrno(void)
{
    return last_error;
}

const char *igeterrstr(int error)
{
    return strerror(error);
}

int ireadstb(int id, unsigned char *stb)
{
    char text[32];
    ssize_t length = pread(id - 1, text, sizeof text - 1, 0);
    if (length < 0)
    {
        return fail();
    }
    text[length] = 0;
    *stb = (unsigned char)strtol(text, NULL, 10);
    return 0;
}

static int append(int id, const char *data, size_t length)
{
    return write(id - 1, data, length) == (ssize_t)length ? 0 : fail();
}

int iclear(int id)
{
    return append(id, "DCL\n", 4);
}

int iwrite(int id, const char *buf, unsigned long datalen, int endi, unsigned long *actualcnt)
{
    if (append(id, buf, datalen) != 0 || append(id, "\n", 1) != 0)
    {
        return last_error;
    }
    *actualcnt = datalen;
    return 0;
}

int iclose(int id)
{
    return close(id - 1) == 0 ? 0 : fail();
}
