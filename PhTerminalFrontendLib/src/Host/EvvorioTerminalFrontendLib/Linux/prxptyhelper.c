/*
 * prxptyhelper: runs a program as a given user on a pseudo-terminal (started by ProcessFactory).
 *
 *   prxptyhelper <slave pty> <uid> <gid> <program> [args...]
 *
 * Starts a new session with the slave pty as its controlling terminal and as stdin, stdout and
 * stderr, sets the group and then the user, and executes the program, searching PATH. Any
 * failure is reported on stderr and ends the helper with a non-zero exit code.
 */
#include <errno.h>
#include <fcntl.h>
#include <grp.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int fail(const char *what, const char *arg)
{
    fprintf(stderr, "prxptyhelper: %s %s: %s\n", what, arg, strerror(errno));
    return 1;
}

int main(int argc, char *argv[])
{
    if (argc < 5) {
        fprintf(stderr, "usage: prxptyhelper <slave pty> <uid> <gid> <program> [args...]\n");
        return 2;
    }

    uid_t uid = (uid_t)strtoul(argv[2], NULL, 10);
    gid_t gid = (gid_t)strtoul(argv[3], NULL, 10);

    if (setsid() < 0)
        return fail("setsid", "");

    int fd = open(argv[1], O_RDWR);
    if (fd < 0)
        return fail("open", argv[1]);
    if (ioctl(fd, TIOCSCTTY, 0) < 0)
        return fail("ioctl TIOCSCTTY", argv[1]);
    if (dup2(fd, STDIN_FILENO) < 0 || dup2(fd, STDOUT_FILENO) < 0 || dup2(fd, STDERR_FILENO) < 0)
        return fail("dup2", argv[1]);
    /* The other descriptors it inherited, the pty's master among them, are not the program's. */
    closefrom(STDERR_FILENO + 1);

    if (setgroups(1, &gid) < 0 || setgid(gid) < 0)
        return fail("setgid", argv[3]);
    if (setuid(uid) < 0)
        return fail("setuid", argv[2]);

    execvp(argv[4], &argv[4]);
    return fail("exec", argv[4]);
}
