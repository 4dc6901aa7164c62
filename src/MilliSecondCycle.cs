/*
 * Emulates a 1 ms hardware timer interrupt by calling a native interrupt routine once for each
 * elapsed millisecond. The constructor raises the system timer resolution, creates a critical
 * section and starts a periodic multimedia timer. If that timer cannot be created, it uses a
 * System.Timers.Timer instead, and both callbacks run the same catch-up loop against timeGetTime.
 * The setters and the loop share the enable flag, the buffer-full flag and the remaining-buffer
 * count under that critical section. Dispose must be called to stop the timer and release the
 * native resources.
 */
using System;

internal class MilliSecondCycle : IDisposable
{
        /// <summary>
        /// Matches the shape of the native multimedia timer callback, so a delegate of this type
        /// can be handed to timeSetEvent as a function pointer.
        /// </summary>
        private delegate void DelegateOnMMTimer(uint timerID, uint msg, int user, int dw1, int dw2);

        // 実行周期[msec]
        public int Period;

        // タイマーイベント
        private System.Timers.Timer m_timer = null;

        // 割り込みスレッド制御
        private System.Runtime.InteropServices.GCHandle m_gcHandle;
        /// <summary>
        /// Nonzero only while a multimedia timer is running. Zero means the fallback timer is in
        /// use or the timer has been stopped.
        /// </summary>
        private uint m_TimerID;

        
        // 実行実施(trueなら実行中，falseなら完了)
        private bool m_isExcute = false;
        // 最終実行時間
        private ulong m_lastTime = 0;
        private System.DateTime m_lastDateTime;
        // タイマーレベル
        private int m_timerResolution;

        // 割込みの排他制御用フラグ
        unsafe private void* m_interruptMutex;

        // シミュレーションデータバッファの残数
        private int m_simulationDataBufferRemaining = 0;

        // バッファがフルになった場合の割込み禁止フラグ(1で禁止)
        private bool m_interruptDisableInBufferFullFlag = false;

        // 割込み可否フラグ
        private bool m_interruptEnableFlag = true;

        // 強制終了フラグ
        private bool m_terminationFlag = false;

        unsafe public MilliSecondCycle()
        {
            // 実行周期とタイマー分解能は1msec
            this.Period = 1;
            this.m_timerResolution = 1;

            // 割込みの排他制御用クリティカルセクション(CRITICAL_SECTION は64ビットで40バイト)
            this.m_interruptMutex = (void*)System.Runtime.InteropServices.Marshal.AllocHGlobal(40);
            NativeMethods.InitializeCriticalSection(this.m_interruptMutex);

            // timeBeginPeriod is paired with timeEndPeriod in CleanUpNativeResources. m_lastTime
            // starts here, so the first tick counts only the milliseconds since construction.
            NativeMethods.timeBeginPeriod(this.m_timerResolution);
            this.m_lastTime = NativeMethods.timeGetTime();

            // マルチメディアタイマー(TIME_PERIODIC)を開始し，できなければタイマーイベントで代用する
            DelegateOnMMTimer onMMTimer = new DelegateOnMMTimer(this.OnMMTimer);
            // The GCHandle keeps the delegate from being collected while native code holds its
            // function pointer. It is freed at once when timeSetEvent returns 0, because then no
            // timer will call it.
            this.m_gcHandle = System.Runtime.InteropServices.GCHandle.Alloc(onMMTimer);
            this.m_TimerID = NativeMethods.timeSetEvent((uint)this.Period, (uint)this.m_timerResolution,
                System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(onMMTimer), IntPtr.Zero, 1);
            if (this.m_TimerID == 0)
            {
                this.m_gcHandle.Free();
                // In this fallback, the Elapsed handler runs the same catch-up logic, so a late or
                // coarse tick still fires one interrupt for each elapsed millisecond.
                this.m_timer = new System.Timers.Timer(this.Period);
                this.m_timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimerEvent);
                this.m_timer.Start();
            }
        }

        /// <summary>
        /// Each branch clears its handle after releasing it, so a second call finds nothing left to
        /// stop.
        /// </summary>
        public void StopTimer()
        {
            if (this.m_TimerID != 0)
            {
                NativeMethods.timeKillEvent(this.m_TimerID);
                this.m_TimerID = 0;
                this.m_gcHandle.Free();
            }
            if (this.m_timer != null)
            {
                this.m_timer.Stop();
                this.m_timer.Close();
                this.m_timer.Dispose();
                this.m_timer = null;
            }
        }

        unsafe public void IncrementSimulationDataBufferRemaining()
        {
            //  割込みを禁止
            NativeMethods.EnterCriticalSection(this.m_interruptMutex);

            m_simulationDataBufferRemaining++;

            // 割込みを許可
            NativeMethods.LeaveCriticalSection(this.m_interruptMutex);
        }

        unsafe public void ResetSimulationDataBufferRemaining()
        {
            //  割込みを禁止
            NativeMethods.EnterCriticalSection(this.m_interruptMutex);

            // Refills the count to 2000. With the buffer-full flag set, the loop then fires at
            // most 2000 interrupts, one per millisecond, until
            // IncrementSimulationDataBufferRemaining raises the count again.
            this.m_simulationDataBufferRemaining = 2000;

            // 割込みを許可
            NativeMethods.LeaveCriticalSection(this.m_interruptMutex);
        }

        /// <summary>
        /// These setters only change flags that the tick loop reads inside the same critical
        /// section, so a change takes effect from the next loop iteration.
        /// </summary>
        unsafe public void SetInterruptDisableInBufferFullFlag(bool flag)
        {
            //  割込みを禁止
            NativeMethods.EnterCriticalSection(this.m_interruptMutex);

            this.m_interruptDisableInBufferFullFlag = flag;

            // 割込みを許可
            NativeMethods.LeaveCriticalSection(this.m_interruptMutex);
        }


        unsafe public void SetInterruptEnable(bool flag)
        {
            //  割込みを禁止
            NativeMethods.EnterCriticalSection(this.m_interruptMutex);

            if (flag)
                this.m_interruptEnableFlag = true;
            else
                this.m_interruptEnableFlag = false;

            // 割込みを許可
            NativeMethods.LeaveCriticalSection(this.m_interruptMutex);
        }

        /// <summary>
        /// This flag is not guarded by the critical section. The loop reads it at each iteration
        /// that would raise an interrupt and breaks out when it is true.
        /// </summary>
        public void SetTerminationFlag(bool flag)
        {
            this.m_terminationFlag = flag;
        }

        /// <summary>
        /// The timer is stopped before the critical section is deleted and its memory freed, so no
        /// new callback enters the critical section afterwards.
        /// </summary>
        unsafe void CleanUpNativeResources()
        {
            this.StopTimer();
            
            NativeMethods.timeEndPeriod(this.m_timerResolution);
            NativeMethods.DeleteCriticalSection(this.m_interruptMutex);
            System.Runtime.InteropServices.Marshal.FreeHGlobal((IntPtr)this.m_interruptMutex);
        }




        /// <summary>
        /// Only the disposing path releases anything. Called with false, nothing is cleaned up.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                CleanUpNativeResources();
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }


        // マルチスレッドタイマーイベント
        unsafe private void OnMMTimer(uint timerID, uint msg, int user, int dw1, int dw2)
        {

            // m_isExcute drops a multimedia timer callback that arrives while an earlier one is
            // still catching up. Its milliseconds are not lost, because the next tick measures
            // from m_lastTime.
            if (m_isExcute)
                return;

            m_isExcute = true;

            // 現在時刻からリアルタイムに制御する
            ulong nowTime;

            nowTime = NativeMethods.timeGetTime();
            // timeGetTime counts milliseconds in 32 bits and wraps after about 49.7 days, so the
            // difference is taken in 32 bits, and the test only catches equality, meaning no
            // millisecond has elapsed since the last tick.
            if ((uint)(nowTime - m_lastTime) <= 0)
            {
                m_isExcute = false;
                return;
            }
            // One emulated interrupt is fired per elapsed millisecond to catch up. For example,
            // m_lastTime 1000 and nowTime 1004 run four iterations in one callback.
            for (ulong i = 0; i < (uint)(nowTime - m_lastTime); i++)
            {
                //  割込みを禁止
                NativeMethods.EnterCriticalSection(this.m_interruptMutex);


                // Each millisecond is decided here. With interrupts disabled, nothing fires but
                // the millisecond is still consumed. With the buffer-full flag set, an interrupt
                // fires only while the remaining count is positive, and each one uses up a slot.
                // Otherwise it always fires, and the count falls no lower than zero. For example,
                // with the flag set and a count of 2, a 4 ms catch-up fires two interrupts and
                // skips two.
                if (this.m_interruptEnableFlag)
                {
                    //  バッファ不足時に割込み禁止の場合
                    if (this.m_interruptDisableInBufferFullFlag)
                    {
                        //  バッファが満杯でなければ
                        if (this.m_simulationDataBufferRemaining > 0)
                        {
                            // The critical section is left before the loop breaks, and
                            // m_lastTime is still set to nowTime, so the remaining
                            // milliseconds are dropped.
                            if (this.m_terminationFlag)
                            {
                                NativeMethods.LeaveCriticalSection(this.m_interruptMutex);
                                break;
                            }

                            // 割込通知
                            NativeMethods.EmuTImerInterrupt();

                            //  残数を1減少
                            this.m_simulationDataBufferRemaining--;
                        }
                    }
                    else
                    {
                        // This is the same termination check as in the other branch, so a pending
                        // stop ends the loop whether or not the buffer limit applies.
                        if (this.m_terminationFlag)
                        {
                            NativeMethods.LeaveCriticalSection(this.m_interruptMutex);
                            break;
                        }

                        //  バッファフル時の割込み禁止でない場合
                        NativeMethods.EmuTImerInterrupt();

                        //  残数を1減少
                        if (this.m_simulationDataBufferRemaining > 0)
                            this.m_simulationDataBufferRemaining--;
                    }
                }

                // 割込みを許可
                NativeMethods.LeaveCriticalSection(this.m_interruptMutex);
            }

            // タイマー割り込み回数更新
            m_lastTime = nowTime;

            m_isExcute = false;
        }

        unsafe private void OnTimerEvent(Object obj, System.Timers.ElapsedEventArgs ev)
        {
            // Elapsed can still be raised after StopTimer has set m_timer to null, so the handler
            // returns without touching the timer.
            if (this.m_timer == null)
                return;

            // The timer is disabled while the catch-up loop runs so Elapsed cannot re-enter, and
            // it is enabled again at the end and at the early return below.
            this.m_timer.Enabled = false;

            // タイマー割り込み関数内でラチェット処理を実施する
            // 制御周期に応じて所定回数制御する

            ulong nowTime;

            nowTime = NativeMethods.timeGetTime();

            // When no time has passed this returns before m_isExcute is set, with the timer
            // enabled again.
            if ((uint)(nowTime - m_lastTime) <= 0)
            {
                if (this.m_timer != null)
                    this.m_timer.Enabled = true;
                return;
            }

            this.m_isExcute = true;

            // The loop body mirrors OnMMTimer, so any change to the buffer or termination rules
            // must be made in both handlers.
            for (ulong i = 0; i < (uint)(nowTime - m_lastTime); i++)
            {
                //  割込みを禁止
                NativeMethods.EnterCriticalSection(this.m_interruptMutex);


                if (this.m_interruptEnableFlag)
                {
                    //  バッファ不足時に割込み禁止の場合
                    if (this.m_interruptDisableInBufferFullFlag)
                    {
                        //  バッファが満杯でなければ
                        if (this.m_simulationDataBufferRemaining > 0)
                        {
                            if (this.m_terminationFlag)
                            {
                                NativeMethods.LeaveCriticalSection(this.m_interruptMutex);
                                break;
                            }

                            // 割込通知
                            NativeMethods.EmuTImerInterrupt();

                            //  残数を1減少
                            this.m_simulationDataBufferRemaining--;

                        }
                    }
                    else
                    {
                        //  バッファフル時の割込み禁止でない場合
                        if (this.m_terminationFlag)
                        {
                            NativeMethods.LeaveCriticalSection(this.m_interruptMutex);
                            break;
                        }

                        // 割込通知
                        NativeMethods.EmuTImerInterrupt();

                        //  残数を1減少
                        if (this.m_simulationDataBufferRemaining > 0)
                            this.m_simulationDataBufferRemaining--;

                    }
                }


                //  割込みを許可
                NativeMethods.LeaveCriticalSection(this.m_interruptMutex);
            }

            m_lastTime = nowTime;
            this.m_isExcute = false;


            // The timer is enabled again only if StopTimer has not cleared it in the meantime, so
            // a stopped timer is not restarted.
            if (this.m_timer != null)
                this.m_timer.Enabled = true;

        }
}
