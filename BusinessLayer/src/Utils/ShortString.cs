/*
 * Wraps a string together with a maximum length, 128 by default. ShortValue keeps the string
 * within that length by replacing a middle part with "...", cutting at path or list dividers where
 * it can. ToolTip splits a long string into lines no longer than the maximum, breaking after
 * dividers. ToString shows the shortened form.
 */
using System;
using System.Collections.Generic;

namespace BusinessLayer.Utils
{
    public class ShortString
    {
        /// <summary>
        /// Cut points are backslash, slash, space, semicolon, comma and colon.
        /// </summary>
        private static readonly char[] dividers = @"\/ ;,:".ToCharArray();

        public ShortString(string value, int maxLength = 128)
        {
            Value = value;
            MaxLength = maxLength;
        }

        public string Value { get; private set; }

        public int MaxLength { get; private set; }

        public string ShortValue
        {
            get
            {
                try
                {
                    if (Value.Length <= MaxLength)
                        return Value;
                    if (MaxLength <= 3)
                        return "...";
                    if (Value.Length <= MaxLength - 3)
                        return "..." + Value.Substring(3);

                    // пробуем отрезать справа до первого разделителя
                    int firstDivider = Value.IndexOfAny(dividers,2) + 1;
                    string s = Value.Substring(0, firstDivider) + "...";
                    // The tail has to start at or after this index for head plus "..." plus tail
                    // to fit. With length 21, MaxLength 15 and s "C:\..." (6), right = 21 - 15 + 6
                    // = 12.
                    int right = Value.Length - MaxLength + s.Length > firstDivider ? Value.Length - MaxLength + s.Length : firstDivider;
                    if (right > Value.Length - 1)
                        return "..." + Value.Substring(Value.Length - MaxLength + 3);
                    // The tail begins at the next divider at or after right. In the example that
                    // is index 12, giving "C:\...\file.txt", which is exactly 15 characters.
                    int dividerIndex = Value.IndexOfAny(dividers, right);
                    // With no divider to cut at, the result is "..." followed by the last
                    // MaxLength - 3 characters.
                    if (dividerIndex < 0)
                        return "..." + Value.Substring(Value.Length - MaxLength + 3);
                    return Value.Substring(0, firstDivider) + "..." + Value.Substring(dividerIndex);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // если не вышло, просто отрезаем строку без разделителей
                    return Value;
                }
            }
        }

        public string ToolTip
        {
            get
            {
                if (Value.Length <= MaxLength)
                    return null;
                List<string> list = new List<string>();
                string text = Value;
                while (text.Length > MaxLength)
                {
                    // Searches backward through the first MaxLength characters for the last
                    // divider. The divider stays at the end of the current line; with none found,
                    // the line is cut at exactly MaxLength characters.
                    int index = text.LastIndexOfAny(dividers, MaxLength - 1, MaxLength);
                    if (index < 0)
                        index = MaxLength - 1;
                    list.Add(text.Substring(0, index + 1));
                    text = text.Substring(index + 1);
                }
                // Example with MaxLength 10: "abc\defghij\kl" becomes "abc\" and "defghij\kl",
                // joined with a newline.
                list.Add(text);
                return String.Join("\n", list);
            }
        }

        public override string ToString()
        {
            return ShortValue;
        }
    }
}
