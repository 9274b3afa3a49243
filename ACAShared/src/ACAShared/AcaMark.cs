/*
 * Holds one form mark: position, text, font size and a flag for drawing it as a check.
 */
namespace ACAShared;

internal readonly record struct AcaMark(float X, float Y, string Value, float Font = 9f, bool Check = false);
