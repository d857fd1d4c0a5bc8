/* Stand-in for Uplay's upc.exe: `upc BUSY_SECONDS [CAPTION [ignore-close]]`. With CAPTION it shows
   a login window of class uplay_start (a file of the user32 stand-in, see user32.c), which it closes
   on WM_CLOSE (SIGUSR1) unless told to ignore it; it uses CPU for BUSY_SECONDS, then idles until it
   is killed. */
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

static char path[4096];

static void close_window(int sig)
{
    unlink(path);
}

int main(int argc, char **argv)
{
    time_t end = time(NULL) + (argc > 1 ? atoi(argv[1]) : 0);
    if (argc > 2) {
        const char *dir = getenv("USER32_STUB_DIR");
        dir = dir ? dir : "/tmp/user32-stub";
        signal(SIGUSR1, argc > 3 && strcmp(argv[3], "ignore-close") == 0 ? SIG_IGN : close_window);
        mkdir(dir, 0777);
        snprintf(path, sizeof path, "%s/uplay_start", dir);
        FILE *f = fopen(path, "w");
        fprintf(f, "%d\n%s", (int)getpid(), argv[2]);
        fclose(f);
    }
    while (time(NULL) < end)
        ;
    for (;;)
        pause();
}
