/*
 * Plain data holders for shortcut settings. One is a class with settable text, icon, directory and
 * display properties and no logic. The other is a small struct describing one command-line
 * argument.
 */
using System;
using MSILayer;

namespace BusinessLayer.Tables.FileSystem.Shortcut
{
    public class ShortCutInfo
    {
        public String Name { get; set; }
        public String ExeName { get; set; }
        public String Directory { get; set; }
        public String Icon { get; set; }
        public int IconIndex { get; set; }
        public String Strategy { get; set; }
        public String ExePath { get; set; }
        public String Arguments { get; set; }
        public bool IsAdv { get; set; }
        public BusinessLayer.Tables.Core.Directory.DirInfo DirInfo { get; set; }
        public String WorkingDirectory { get; set; }
        public ShortCutShowCmd ShowCmd { get; set; }
        public String ExtraxtedIconPath { get; set; }

        public ShortCutInfo()
        {
        }
    }

    /// <summary>
    /// This is a value type, so assigning or storing it copies all three properties.
    /// </summary>
    public struct ShortCutArgumentInfo
    {
        public String Value { get; set; }
        public bool Quotes { get; set; }
        public int Pos { get; set; }
    }
}
