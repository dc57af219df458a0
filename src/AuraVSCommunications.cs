/*
 * Defines a combinable report-kind flag set and a plain integer rectangle.
 */
using System;
using System.Windows.Forms;

namespace AuraVSCommunications
{
    /// <summary>
    /// Quick and Full use separate bits, so Quick | Full gives 3.
    /// </summary>
    [Flags]
    public enum ReportGenerationType : int
    {
        Quick = 1,
        Full = 2
    }

    public struct WindowBounds
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
    }
}
