/*
 * Exposes the VRC calls of VirtualRobotController.VrcInterface by driving one millisecond cycle
 * held in static fields, so every instance of this class shares the same timer. StartVRCTimer must
 * run first. Until then, and again after TerminateVRCTimer, the buffer and interrupt setters do
 * nothing, because each one checks for a null cycle.
 */
namespace MSELSimulator
{
public class VrcInterfaceClass : VirtualRobotController.VrcInterface
{

        // バッファへのデータの転送制御
        static private bool m_canTransfer = true;

        // ミリ秒周期
        static private MilliSecondCycle m_milliSecondCycle = null;

        /// <summary>
        /// The millisecond timer is stopped before the native main loop is ended, so no emulated
        /// interrupt is raised into it while it shuts down.
        /// </summary>
        public virtual void TerminateVRC()
        {
            TerminateVRCTimer();
            NativeMethods.TerminateVRCMain();
        }


        public virtual void AllowTransfer()
        {
            m_canTransfer = true;
        }

        public virtual void InhibitTransfer()
        {
            m_canTransfer = false;
        }

        // ミリ秒タイマー開始
        public virtual void StartVRCTimer()
        {
            // The constructor starts the 1 ms timer at once, so interrupts can fire before this
            // assignment completes.
            m_milliSecondCycle = new MilliSecondCycle();

        }


        // ミリ秒タイマー終了
        public virtual void TerminateVRCTimer()
        {
            if (m_milliSecondCycle != null)
            {
                // The termination flag is set before disposal so that a catch-up loop already
                // running breaks out instead of raising more interrupts.
                m_milliSecondCycle.SetTerminationFlag(true);
                m_milliSecondCycle.Dispose();
                m_milliSecondCycle = null;
            }
        }

        /// <summary>
        /// シミュレーションデータバッファの残数をバッファサイズで初期化する
        /// </summary>
        public virtual void ResetSimulationDataBufferRemaining()
        {
            if (m_milliSecondCycle != null)
                m_milliSecondCycle.ResetSimulationDataBufferRemaining();
        }

        /// <summary>
        /// バッファ満杯時の割込み発生を禁止にする
        /// </summary>
        /// <param name="flag">trueで禁止</param>
        public virtual void SetInterruptDisableInBufferFullFlag(bool flag)
        {
            if (m_milliSecondCycle != null)
                m_milliSecondCycle.SetInterruptDisableInBufferFullFlag(flag);
        }

        /// <summary>
        /// 割込み許可/不許可
        /// </summary>
        /// <param name="flag"></param>
        public virtual void SetInterruptEnable(bool flag)
        {
            if (m_milliSecondCycle != null)
                m_milliSecondCycle.SetInterruptEnable(flag);
        }

        /// <summary>
        /// シミュレーションデータバッファの残数を1増加
        /// </summary>
        private static void IncrementSimulationDataBufferRemaining()
        {
            if (m_milliSecondCycle != null)
                m_milliSecondCycle.IncrementSimulationDataBufferRemaining();
        }
}
}
