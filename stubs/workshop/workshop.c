/* Stand-in for SelteBex-Workshop.exe, the member client that the member setup installs and
   starts (another program of the product, not part of this source). It says it has started
   and stays running until it is ended, so a second install finds it running. */
#include <stdio.h>
#include <unistd.h>

int main(void) {
    printf("SelteBex-Workshop stand-in started, pid %d\n", (int)getpid());
    fflush(stdout);
    for (;;) pause();
}
