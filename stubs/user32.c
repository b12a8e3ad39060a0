/* Stand-in for the three user32.dll calls that SkypeBridge makes; there is no user32.dll on
   Linux. It reaches no window by itself: Send and Post hand each message to the managed
   dispatcher that SetDispatcher registers, so delivery works among the windows of one process. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef intptr_t (*dispatcher)(intptr_t hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam, int post);

static dispatcher deliver;
static char *names[0x4000];
static uint32_t count;

void SetDispatcher(dispatcher d)
{
    deliver = d;
}

/* The same name gives the same id; ids count up from 0xC000, Windows' range for them. */
uint32_t RegisterWindowMessage(const char *name)
{
    uint32_t i;
    for (i = 0; i < count; i++)
        if (strcmp(names[i], name) == 0)
            return 0xC000 + i;
    names[count] = strdup(name);
    return 0xC000 + count++;
}

intptr_t SendMessage(intptr_t hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    return deliver ? deliver(hWnd, msg, wParam, lParam, 0) : 0;
}

int PostMessage(intptr_t hWnd, uint32_t msg, intptr_t wParam, intptr_t lParam)
{
    return deliver ? (int)deliver(hWnd, msg, wParam, lParam, 1) : 0;
}
