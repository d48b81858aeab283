/*
 * One selectable value and its display label for a parameter.
 */
namespace LanteTra.Models.DeviceConfiguration;

public sealed record DeviceParameterOption(int Value, string Label);
