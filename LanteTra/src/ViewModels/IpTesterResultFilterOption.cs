using CalraNo.solmelor.Models;

namespace LanteTra.ViewModels;

/// <summary>Immutable result-filter choice.</summary>
public sealed record IpTesterResultFilterOption(string Label, TestResult? Result);
