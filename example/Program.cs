// Plays the controller's part: starts the millisecond timer, lets it run for one second, then
// terminates the controller, whose main prints how many timer interrupts it received.
VirtualRobotController.VrcInterface vrc = new MSELSimulator.VrcInterfaceClass();
vrc.StartVRCTimer();
System.Threading.Thread.Sleep(1000);
vrc.TerminateVRC();
