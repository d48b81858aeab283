using CalraNo.solmelor.Simulation;
using LanteTra.Models.IpTester;

namespace LanteTra.Services;

// Fills the simulator with a believable device content: most BELRITO presets are on the device, with a
// few missing on purpose so uploading those and nothing else stays demonstrable, and a handful of
// measurement results.
partial class IpTesterService
{
    // Every tenth BELRITO preset is missing on the device.
    const int DemoMissingPresetInterval = 10;
    /// <summary>
    /// Offset must stay below the interval, otherwise no preset is left out.
    /// </summary>
    const int DemoMissingPresetOffset = 2;

    // Results reference presets by index, this spreads them over the whole device content.
    const int DemoResultPresetStride = 7;

    // The demo results with their age in days and their leak rate.
    static readonly (int DaysAgo, double LeakRateMbarPerSec)[] demoRuns =
    [
        (13, 0.35),
        (13, 0.55),
        (9, 1.70),
        (9, 0.30),
        (6, 0.45),
        (6, 0.20),
        (2, 2.30),
        (1, 0.60),
        (1, 1.40),
        (0, 0.40),
    ];

    bool demoContentLoaded;
}
