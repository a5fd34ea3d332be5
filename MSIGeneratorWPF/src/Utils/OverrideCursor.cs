using System;
using System.Windows;
using System.Windows.Input;

namespace MSIGeneratorWPF.Utils
{
    /// <summary>
    /// Allow to show custom cursor while some action that consume much time
    /// </summary>
    public class OverrideCursor : IDisposable
    {
        /// <summary>
        /// Create specific cursor
        /// </summary>
        /// <param name="changeToCursor">The cursor that will be shown</param>
        public OverrideCursor(Cursor changeToCursor)
        {
            Mouse.OverrideCursor = changeToCursor;
        }

        /// <summary>
        /// Shows the normal cursor, for instance while a message interrupts a long action
        /// </summary>
        public OverrideCursor()
            : this(null)
        {
        }

        /// <summary>
        /// Release cursor
        /// </summary>
        public void Dispose()
        {
            // Resets to no override, not to an earlier one, so nested instances clear the outer
            // cursor as well.
            Mouse.OverrideCursor = null;
        }
    }
}
