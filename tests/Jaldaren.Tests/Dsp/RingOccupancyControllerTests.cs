/*
 * Drives the controller with one total-latency reading in milliseconds per frame. It checks the
 * action each 50-frame window ends with, the immediate shed past a hard cap, low-latency mode, the
 * grace window after a stream start, and the ratio it steers with.
 */
using JaldaRen.Core.Audio;

namespace Jaldaren.Tests.Dsp;

public class RingOccupancyControllerTests
{
    // One measurement window is 50 control frames; the decision comes with its last frame.
    private static RingControlAction Window(RingOccupancyController controller, double totalMs)
    {
        var action = RingControlAction.Hold;
        for (var i = 0; i < 50; i++)
        {
            action = controller.OnFrame(totalMs);
            // Only the 50th frame of a window may return anything but Hold.
            Assert.True(i == 49 || action == RingControlAction.Hold);
        }

        return action;
    }

    [Fact]
    public void HoldsNearTargetDrainsStandingSurplusAndShedsPastHardCap()
    {
        var controller = new RingOccupancyController();

        Assert.Equal(RingControlAction.Hold, Window(controller, 70));
        // A negative reading is not counted: the trough below stays 150, not -1, and the window
        // closes on the 400 ms frame.
        Assert.Equal(RingControlAction.Hold, controller.OnFrame(-1));

        // Jitter peaks do not count: the trough is the standing latency.
        for (var i = 0; i < 49; i++) controller.OnFrame(i % 2 == 0 ? 200 : 150);
        Assert.Equal(RingControlAction.Drain, controller.OnFrame(400));
        // Catch-up is trough minus target: 150 − 90 points to a 60 ms target, as 80 − 60 points to
        // 20 ms in low-latency mode.
        Assert.Equal(90, controller.LastCatchUpMs, 6);
        Assert.Equal((150.0, 400.0), (controller.TroughMs, controller.PeakMs));

        // Shedding does not wait for a window end; a cut of 1540 brings 1600 ms back to 60 ms.
        Assert.Equal(RingControlAction.Shed, controller.OnFrame(1600));
        Assert.Equal(1540, controller.LastShedCutMs, 6);
    }

    [Fact]
    public void LowLatencyTargetsTwentyMsAndAStreamStartOnlyMeasuresItsFirstWindow()
    {
        var controller = new RingOccupancyController();
        controller.SetLowLatencyMode(true);
        controller.NotifyStreamStart();

        // Right after a stream start the first window only measures, so 80 ms holds; the next
        // window drains it.
        Assert.Equal(RingControlAction.Hold, Window(controller, 80));
        Assert.Equal(RingControlAction.Drain, Window(controller, 80));
        Assert.Equal(60, controller.LastCatchUpMs, 6);

        controller.SetLowLatencyMode(false);
        Assert.Equal(RingControlAction.Hold, Window(controller, 80));
    }

    [Fact]
    public void RatioSteersOccupancyTowardTargetWithinItsBoundAndSlewsSmoothly()
    {
        var controller = new RingOccupancyController();

        // Above target (short of a drain) the audio is shortened, below it lengthened.
        Window(controller, 90);
        Assert.True(controller.CommandedRatio < 1 && controller.SkewEstimate > 0);
        var previous = 1.0;
        for (var i = 0; i < 400; i++)
        {
            var ratio = controller.NextChunkRatio();
            Assert.True(Math.Abs(ratio - previous) <= 2.1e-5);
            previous = ratio;
        }

        Assert.Equal(controller.CommandedRatio, controller.AppliedRatio, 9);

        controller.Reset();
        for (var i = 0; i < 200; i++) Window(controller, 0);
        // Two hundred windows at 0 ms leave the ratio at 1.005, with the skew estimate at −0.005.
        Assert.Equal(1.005, controller.CommandedRatio, 9);
        Assert.Equal(-0.005, controller.SkewEstimate, 9);
    }
}
