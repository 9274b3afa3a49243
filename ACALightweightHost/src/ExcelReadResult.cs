/*
 * Immutable result holding a success flag, an optional untyped workbook object, and optional code
 * and error text.
 */
namespace ACALightweightHost;

public sealed record ExcelReadResult(bool Ok, object? Workbook = null, string? Code = null, string? Error = null);
