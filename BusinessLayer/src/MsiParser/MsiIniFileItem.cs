/*
 * Holds the fields of one INI file entry and has no logic of its own; Section, Key and Value each
 * sit beside a separate Resolved property that nothing here fills in.
 */
using System;

namespace BusinessLayer.MsiParser
{
    public class MsiIniFileItem
    {
        public string IniFile{ get; set; }
        public string FileName { get; set; }
        public string DirProperty { get; set; }
        public int Action { get; set; }
        public string Component { get; set; }
        public string Section { get; set; }
        public string ResolvedSection { get; set; }
        public string Key { get; set; }
        public string ResolvedKey { get; set; }
        public string Value { get; set; }
        public string ResolvedValue { get; set; }
    }
}
