/*
 * Stand-in for user32.dll's mouse_event, which exists only on Windows: it moves and clicks nothing,
 * and prints each call on stdout with its flags in hex and its wheel amount, so that the clicks and
 * scrolls XnRemote makes can be seen. Built as libuser32.so, which Mono loads for "user32.dll".
 */
#include <stdio.h>

void mouse_event(unsigned int dwFlags, unsigned int dx, unsigned int dy, unsigned int dwData, void *dwExtraInfo)
{
	printf("mouse_event flags=0x%04X dx=%u dy=%u wheel=%d\n", dwFlags, dx, dy, (int)dwData);
	fflush(stdout);
}
