/*
 * Pairs a result id with its loaded info, or null while loading.
 */
using CalraNo.solmelor.Models;

namespace LanteTra.ViewModels;

internal readonly record struct IpTesterResultKey(byte Id, TestResultInfo? Info);
