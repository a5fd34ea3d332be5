/*
 * Declares TypeEnum with two values, Include and Exclude, numbered 0 and 1.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace MSIGeneratorWPF.BAL.Controls
{
    public enum TypeEnum
    {
        Include,
        Exclude
    }
}
