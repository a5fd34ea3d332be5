/*
 * Reads integer cells from MSI table rows. It accepts columns typed int or short and widens short
 * values to int. Any other column type throws ArgumentException.
 */
using System;
using Tordadex.MsiEditor;

namespace BusinessLayer.Utils
{
    public static class ParseMsiHelper
    {

        /// <summary>
        /// Возвращает значние Int из указанного row и column
        /// </summary>
        /// <param name="row">Строка</param>
        /// <param name="column">Колонка</param>
        public static int GetInteger(MsiRow row, MsiColumn column)
        {
            if (column.DataType.Type == typeof(int))
            {
                return (int)row[column];
            }
            if (column.DataType.Type == typeof(short))
            {
                return (short)row[column];
            }
            throw new ArgumentException("Item has a wrong type. Should be int or short.");
        }

        /// <summary>
        /// Возвращает Nullable Int из указанного row и column
        /// </summary>
        /// <param name="row">Строка</param>
        /// <param name="column">Колонка</param>
        public static int? GetNullableInteger(MsiRow row, MsiColumn column)
        {
            // For an optional column the value is read with an "as" conversion, so a null cell
            // gives null instead of throwing. A short cell is widened, giving for example 5 as
            // int? 5.
            if (!column.DataType.IsRequired)
            {
                if (column.DataType.Type == typeof(int))
                {
                    return row[column] as int?;
                }
                if (column.DataType.Type == typeof(short))
                {
                    return row[column] as short?;
                }
            }
            else
            {
                // A required column is cast directly, as in GetInteger. Its cell is therefore
                // expected to hold a boxed value of exactly the column type.
                if (column.DataType.Type == typeof(int))
                {
                    return (int)row[column];
                }
                if (column.DataType.Type == typeof(short))
                {
                    return (short)row[column];
                }
            }
            throw new ArgumentException("Item has a wrong type. Should be int or short or nullable equivalent.");
        }
    }
}
