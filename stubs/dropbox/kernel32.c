/*
 * Stand-in for the four kernel32.dll calls of Dropbox.cs (PerceelManager2009.Classes.Dropbox), for Linux.
 * Mono loads it as libkernel32.so through the dllmap in PerceelManager/App.config; the build compiles it
 * into the program's output folder. CallNamedPipe reaches \\.\PIPE\DropboxPipe_<n> as the Unix socket
 * /tmp/DropboxPipe_<n>, which stubs/dropbox/dropbox.py serves in place of the Dropbox client.
 */
#include <poll.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/syscall.h>
#include <sys/un.h>
#include <unistd.h>

typedef int BOOL; /* Win32 BOOL: Mono marshals bool as 4 bytes */

unsigned int GetCurrentProcessId(void)
{
    return (unsigned int)getpid();
}

unsigned int GetCurrentThreadId(void)
{
    return (unsigned int)syscall(SYS_gettid);
}

/* The session is the user */
BOOL ProcessIdToSessionId(unsigned int processId, unsigned int *sessionId)
{
    (void)processId;
    *sessionId = (unsigned int)getuid();
    return 1;
}

/* Sends the request, reads the answer until the server closes; FALSE when nothing listens or answers in time */
BOOL CallNamedPipe(const char *pipeName, const unsigned char *inBuffer, unsigned int inBufferSize,
                   unsigned char *outBuffer, unsigned int outBufferSize, unsigned int *bytesRead, unsigned int timeOut)
{
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    const char *name = strrchr(pipeName, '\\');
    snprintf(address.sun_path, sizeof address.sun_path, "/tmp/%s", name ? name + 1 : pipeName);
    *bytesRead = 0;

    int pipe = socket(AF_UNIX, SOCK_STREAM, 0);
    if (pipe < 0)
        return 0;
    BOOL result = connect(pipe, (struct sockaddr *)&address, sizeof address) == 0;
    for (unsigned int sent = 0; result && sent < inBufferSize;)
    {
        ssize_t n = write(pipe, inBuffer + sent, inBufferSize - sent);
        result = n > 0;
        sent += result ? (unsigned int)n : 0;
    }
    if (result)
        shutdown(pipe, SHUT_WR);
    while (result && *bytesRead < outBufferSize)
    {
        struct pollfd answer = { .fd = pipe, .events = POLLIN };
        ssize_t n = poll(&answer, 1, (int)timeOut) == 1 ? read(pipe, outBuffer + *bytesRead, outBufferSize - *bytesRead) : -1;
        if (n <= 0)
        {
            result = n == 0 && *bytesRead > 0;
            break;
        }
        *bytesRead += (unsigned int)n;
    }
    close(pipe);
    return result;
}
