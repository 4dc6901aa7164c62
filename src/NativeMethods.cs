/*
 * Declares the native entry points the program calls: the Windows multimedia timer from winmm, the
 * kernel32 critical-section functions, which take raw pointers and so need an unsafe context, and
 * two exports of the VRC library.
 */
using System;
using System.Runtime.InteropServices;

internal static class NativeMethods
{
        // マルチメディアタイマー(winmm)
        [DllImport("winmm")]
        public static extern uint timeGetTime();

        /// <summary>
        /// timeBeginPeriod and timeEndPeriod must be called in pairs with the same period value.
        /// </summary>
        [DllImport("winmm")]
        public static extern uint timeBeginPeriod(int period);

        [DllImport("winmm")]
        public static extern uint timeEndPeriod(int period);

        /// <summary>
        /// The callback is passed as a raw function pointer, so the delegate behind it must stay
        /// alive while the timer runs; a return of 0 means no timer was created.
        /// </summary>
        [DllImport("winmm")]
        public static extern uint timeSetEvent(uint delay, uint resolution, IntPtr callback, IntPtr user, uint eventType);

        [DllImport("winmm")]
        public static extern uint timeKillEvent(uint timerID);

        // クリティカルセクション(kernel32)
        [DllImport("kernel32")]
        unsafe public static extern void InitializeCriticalSection(void* criticalSection);

        /// <summary>
        /// The pointer must address memory that InitializeCriticalSection has set up and that stays
        /// at one address until DeleteCriticalSection.
        /// </summary>
        [DllImport("kernel32")]
        unsafe public static extern void EnterCriticalSection(void* criticalSection);

        [DllImport("kernel32")]
        unsafe public static extern void LeaveCriticalSection(void* criticalSection);

        [DllImport("kernel32")]
        unsafe public static extern void DeleteCriticalSection(void* criticalSection);

        // 仮想ロボットコントローラのメイン(VRC)
        [DllImport("VRC")]
        public static extern void TerminateVRCMain();

        [DllImport("VRC")]
        public static extern void EmuTImerInterrupt();
}
