/*
 * Pairs a pixel region with the text recognised in it, which may be empty.
 */
namespace DesktopAutomation;

public readonly record struct WordGroup(Region Area, string Text);
