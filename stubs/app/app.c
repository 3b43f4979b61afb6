/* Stand-in for the packed desktop app: a native program, named as the app's exe, that runs
   with no window until it is ended. */
#include <unistd.h>

int main(void) {
    for (;;) pause();
}
