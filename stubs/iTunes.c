/* Stand-in for the iTunes program, which SBClient.setupiTunes starts from
   PROGRAMFILES/iTunes/iTunes.exe when no process named iTunes runs: it waits until it is ended. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}
