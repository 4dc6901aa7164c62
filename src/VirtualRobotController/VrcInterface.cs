/*
 * Declares the calls that drive the virtual robot controller: termination, transfer gating, its
 * timer, the buffer count and interrupt enabling.
 */
namespace VirtualRobotController
{
public interface VrcInterface
{
        void TerminateVRC();

        void AllowTransfer();

        void InhibitTransfer();

        void StartVRCTimer();

        void TerminateVRCTimer();

        void ResetSimulationDataBufferRemaining();

        void SetInterruptDisableInBufferFullFlag(bool flag);

        void SetInterruptEnable(bool flag);
}
}
