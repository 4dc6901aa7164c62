using System;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace MSELSimulator.Tests
{
// The timer and the controller stand-in's count are shared, so every test is in this one class
// and they run one after another.
public class VrcInterfaceClassTests : IDisposable
{
        [DllImport("VRC")]
        private static extern long VrcTimerInterruptCount();

        private readonly VirtualRobotController.VrcInterface m_vrc = new VrcInterfaceClass();

        public void Dispose()
        {
            this.m_vrc.TerminateVRCTimer();
        }

        // Polls with a generous time-out: the machines are noisy.
        private static void WaitUntil(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(10);
            Assert.True(condition());
        }

        private static void AssertInterruptsFollow(Action action)
        {
            long count = VrcTimerInterruptCount();
            action();
            WaitUntil(() => VrcTimerInterruptCount() > count);
        }

        private static void AssertNoInterruptFor100Msec()
        {
            long count = VrcTimerInterruptCount();
            Thread.Sleep(100);
            Assert.Equal(count, VrcTimerInterruptCount());
        }

        [Fact]
        public void StartVRCTimer_FiresInterruptsUntilTerminateVRCTimer_AndStartsAgain()
        {
            AssertInterruptsFollow(() => this.m_vrc.StartVRCTimer());

            this.m_vrc.TerminateVRCTimer();
            AssertNoInterruptFor100Msec();

            AssertInterruptsFollow(() => this.m_vrc.StartVRCTimer());
        }

        [Fact]
        public void TerminateVRC_StopsTheTimerThenTerminatesTheMain()
        {
            AssertInterruptsFollow(() => this.m_vrc.StartVRCTimer());

            this.m_vrc.TerminateVRC();
            Assert.Equal(0, VrcTimerInterruptCount());
            AssertNoInterruptFor100Msec();
        }

        [Fact]
        public void SetInterruptEnable_StopsAndResumesInterrupts_AndDoesNothingBeforeStart()
        {
            this.m_vrc.SetInterruptEnable(false);
            AssertInterruptsFollow(() => this.m_vrc.StartVRCTimer());

            this.m_vrc.SetInterruptEnable(false);
            AssertNoInterruptFor100Msec();

            AssertInterruptsFollow(() => this.m_vrc.SetInterruptEnable(true));
        }

        [Fact]
        public void SetInterruptDisableInBufferFullFlag_FiresOnlyTheRemainingCount()
        {
            this.m_vrc.StartVRCTimer();
            this.m_vrc.SetInterruptDisableInBufferFullFlag(true);
            AssertNoInterruptFor100Msec();

            long count = VrcTimerInterruptCount();
            this.m_vrc.ResetSimulationDataBufferRemaining();
            WaitUntil(() => VrcTimerInterruptCount() >= count + 2000);
            AssertNoInterruptFor100Msec();
            Assert.Equal(count + 2000, VrcTimerInterruptCount());
        }
}
}
