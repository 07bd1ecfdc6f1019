/* Stand-in for the native UnityDisplayController library (the OS's window management):
   it only says on the console which call came. */
#include <stdio.h>

void ShowAllDisplays(void)
{
    printf("[UnityDisplayController] ShowAllDisplays\n");
    fflush(stdout);
}

void HideSecondDisplayWindow(void)
{
    printf("[UnityDisplayController] HideSecondDisplayWindow\n");
    fflush(stdout);
}
