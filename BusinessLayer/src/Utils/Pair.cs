using System.Collections.Generic;

namespace BusinessLayer.Utils
{
    /// <summary>
    /// Two values that together form one key, such as the two-part keys of composite tables.
    /// Pairs are equal when both parts are equal, so they can be dictionary keys.
    /// </summary>
    public class Pair<TFirst, TSecond>
    {
        public Pair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }

        public TFirst First { get; private set; }

        public TSecond Second { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as Pair<TFirst, TSecond>;
            return other != null &&
                   EqualityComparer<TFirst>.Default.Equals(First, other.First) &&
                   EqualityComparer<TSecond>.Default.Equals(Second, other.Second);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (EqualityComparer<TFirst>.Default.GetHashCode(First) * 397) ^
                       EqualityComparer<TSecond>.Default.GetHashCode(Second);
            }
        }
    }
}
