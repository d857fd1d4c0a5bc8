/* Stand-in for the Windows calls of Program.cs: user32.dll's FindWindow, GetWindowTextLength,
   GetWindowText and PostMessage, and kernel32.dll's GetLastError (built as libuser32.so and
   libkernel32.so, one library under two names). A window is a file in $USER32_STUB_DIR
   (default /tmp/user32-stub) named after its window class: first line the owner's process id,
   the rest its caption. A window dies with its owner, and PostMessage hands WM_CLOSE to the owner
   as SIGUSR1. */
#include <errno.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INVALID_WINDOW_HANDLE 1400
#define WM_CLOSE 0x10

static char *classes[64];
static int class_count;
static unsigned int last_error;

static void window_path(char *path, size_t size, const char *class_name)
{
    const char *dir = getenv("USER32_STUB_DIR");
    snprintf(path, size, "%s/%s", dir ? dir : "/tmp/user32-stub", class_name);
}

/* Opens the window of a handle, or gives NULL when it is gone (a stale file is removed); the
   owner's process id goes to *owner when owner is not NULL. */
static FILE *open_window(void *hWnd, char *path, size_t size, long *owner)
{
    long i = (long)hWnd - 1, pid = 0;
    if (i < 0 || i >= class_count)
        return NULL;
    window_path(path, size, classes[i]);
    FILE *f = fopen(path, "r");
    if (f && (fscanf(f, "%ld", &pid) != 1 || (kill(pid, 0) != 0 && errno == ESRCH))) {
        fclose(f);
        unlink(path);
        return NULL;
    }
    if (owner)
        *owner = pid;
    return f;
}

void *FindWindow(const char *lpClassName, const char *lpWindowName)
{
    char path[4096];
    long i = 0;
    while (i < class_count && strcmp(classes[i], lpClassName) != 0)
        i++;
    if (i == class_count && class_count < 64)
        classes[class_count++] = strdup(lpClassName);
    FILE *f = open_window((void *)(i + 1), path, sizeof path, NULL);
    if (!f)
        return NULL;
    fclose(f);
    return (void *)(i + 1);
}

int GetWindowText(void *hWnd, char *lpString, int nMaxCount)
{
    char path[4096];
    int n = 0, c;
    FILE *f = open_window(hWnd, path, sizeof path, NULL);
    if (!f)
        return 0;
    while ((c = fgetc(f)) != EOF && c != '\n')
        ;
    while (n < nMaxCount - 1 && (c = fgetc(f)) != EOF)
        lpString[n++] = (char)c;
    if (nMaxCount > 0)
        lpString[n] = '\0';
    fclose(f);
    return n;
}

int GetWindowTextLength(void *hWnd)
{
    char caption[4096];
    return GetWindowText(hWnd, caption, sizeof caption);
}

int PostMessage(void *hWnd, unsigned int Msg, int wParam, int lParam)
{
    char path[4096];
    long pid = 0;
    FILE *f = open_window(hWnd, path, sizeof path, &pid);
    if (!f) {
        last_error = ERROR_INVALID_WINDOW_HANDLE;
        return 0;
    }
    fclose(f);
    if (Msg == WM_CLOSE)
        kill(pid, SIGUSR1);
    return 1;
}

unsigned int GetLastError(void)
{
    return last_error;
}
