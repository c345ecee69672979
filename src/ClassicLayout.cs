/*
 * Holds fixed layout sizes and a page count by ceiling division that is at least 1: 25 items in
 * pages of 12 give 3.
 */
using System;

namespace Fingertip {
public static class ClassicLayout {
    public const double Width = 316, Header = 32, Global = 234, Navigation = 24, Context = 312, Footer = 0;
    public const double Height = 604;
    public static int PageCount(int count, int size) { return Math.Max(1, (count + size - 1) / size); }
}
}
