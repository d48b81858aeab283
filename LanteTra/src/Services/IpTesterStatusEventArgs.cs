/*
 * Wraps a single DeviceStatusSnapshot so it can travel as event data.
 */
using CalraNo.solmelor.Models;

namespace LanteTra.Services;

public sealed record IpTesterStatusEventArgs(DeviceStatusSnapshot Status);
