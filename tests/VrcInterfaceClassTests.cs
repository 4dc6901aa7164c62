/*
 * Tests VrcInterfaceClass and MilliSecondCycle by reading the VRC library's timer-interrupt count
 * through P/Invoke. They never inspect internal state; they only check whether that count rises or
 * stays still after each call. One helper polls for a rise within 30 seconds, and another requires
 * no change over 100 ms.
 */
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

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own
        /// VrcInterfaceClass.
        /// </summary>
        private readonly VirtualRobotController.VrcInterface m_vrc = new VrcInterfaceClass();

        public void Dispose()
        {
            // Runs after every test, including one that failed partway, so a running timer cannot
            // add interrupts to the next test's counts.
            this.m_vrc.TerminateVRCTimer();
        }

        // Polls with a generous time-out: the machines are noisy.
        private static void WaitUntil(Func<bool> condition)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(10);
            // The condition is checked again here, so a wait that timed out fails the test, while
            // one that became true at the deadline still passes.
            Assert.True(condition());
        }

        private static void AssertInterruptsFollow(Action action)
        {
            // Reading the count before the action means only interrupts raised afterwards count,
            // and the count must be strictly larger.
            long count = VrcTimerInterruptCount();
            action();
            WaitUntil(() => VrcTimerInterruptCount() > count);
        }

        private static void AssertNoInterruptFor100Msec()
        {
            long count = VrcTimerInterruptCount();
            Thread.Sleep(100);
            // Even a single interrupt during the 100 ms fails the test.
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
            // Right after TerminateVRC, the count must read exactly zero.
            Assert.Equal(0, VrcTimerInterruptCount());
            AssertNoInterruptFor100Msec();
        }

        [Fact]
        public void SetInterruptEnable_StopsAndResumesInterrupts_AndDoesNothingBeforeStart()
        {
            // Disabling before the timer starts must have no effect, so starting still produces
            // interrupts.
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
            // After the reset, exactly 2000 interrupts pass: with a count of 50, the wait needs
            // 2050, and the check below rejects anything beyond it.
            WaitUntil(() => VrcTimerInterruptCount() >= count + 2000);
            AssertNoInterruptFor100Msec();
            Assert.Equal(count + 2000, VrcTimerInterruptCount());
        }

        // Sets the termination flag while the cycle's tick loop runs, then takes the critical
        // section from a new thread, which hangs if the loop has ended still holding it.
        private static void AssertTerminationLeavesTheLock(MilliSecondCycle cycle, bool inhibitInBufferFull)
        {
            cycle.SetTerminationFlag(false);
            cycle.SetInterruptDisableInBufferFullFlag(inhibitInBufferFull);
            // Resetting gives the buffer-full case room for interrupts, so the rise awaited below
            // can happen.
            cycle.ResetSimulationDataBufferRemaining();
            AssertInterruptsFollow(() => cycle.SetInterruptEnable(true));

            cycle.SetTerminationFlag(true);
            // Gives the tick loop time to see the flag and exit.
            Thread.Sleep(100);
            // Runs in the background so that a thread blocked on the lock cannot keep the test
            // process alive.
            Thread thread = new Thread(() => cycle.SetInterruptEnable(false)) { IsBackground = true };
            thread.Start();
            // A false result from Join means the thread is still blocked on the critical section.
            Assert.True(thread.Join(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public void SetTerminationFlag_EndsBothTickLoopsWithTheLockLeft()
        {
            // The multimedia timer stand-in has 16 timers, so the 17th cycle runs on the
            // fallback timer. Only the cycle under test fires interrupts.
            MilliSecondCycle[] cycles = new MilliSecondCycle[17];
            try
            {
                for (int i = 0; i < cycles.Length; i++)
                {
                    cycles[i] = new MilliSecondCycle();
                    cycles[i].SetInterruptEnable(false);
                }
                foreach (MilliSecondCycle cycle in new[] { cycles[0], cycles[16] })
                {
                    AssertTerminationLeavesTheLock(cycle, true);
                    // This second call relies on clearing the termination flag to let interrupts
                    // follow again.
                    AssertTerminationLeavesTheLock(cycle, false);
                }
            }
            finally
            {
                foreach (MilliSecondCycle cycle in cycles)
                    if (cycle != null)
                        cycle.Dispose();
            }
        }
}
}
