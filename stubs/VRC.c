/* Stand-in for the virtual robot controller's native main (VRC.dll), built as libVRC.so.
 * It only counts the emulated timer interrupts that it receives. */
#include <stdio.h>

static long interrupts;

void EmuTImerInterrupt(void) { __atomic_add_fetch(&interrupts, 1, __ATOMIC_SEQ_CST); }

void TerminateVRCMain(void)
{
    printf("VRC main terminated after %ld timer interrupts\n", __atomic_exchange_n(&interrupts, 0, __ATOMIC_SEQ_CST));
    fflush(stdout);
}

/* for the tests: the interrupts counted since the last TerminateVRCMain */
long VrcTimerInterruptCount(void) { return __atomic_load_n(&interrupts, __ATOMIC_SEQ_CST); }
