/*
 * Holds the outcome of an import: the rows that failed, the cells that could not be converted, and
 * whether the import stopped early. A ConversionError describes one cell and has a Key of row and
 * column, and ConversionException joins the text of a list of such errors into its message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYMEVEL.Data.Common
{
    public class ImportResult
    {
        /// <summary>
        /// Starts as an empty list, so a caller can read Count without a null check, as the example
        /// program does.
        /// </summary>
        public List<ImportError> Errors { get; set; } = new List<ImportError>();
        public bool Aborted { get; set; }
        /// <summary>
        /// Also starts empty.
        /// </summary>
        public List<ConversionError> ConversionErrors { get; set; } = new List<ConversionError>();
    }

    public class ImportError
    {
        /// <summary>Index of the failed row; -1 for an error of the whole import</summary>
        public int RowIndex { get; set; }
        public string ErrorMessage { get; set; }
        public string ExceptionType { get; set; }
        public object[] RowValues { get; set; }
    }

    public class ConversionError
    {
        public int ColIndex { get; set; }
        public int RowIndex { get; set; }
        public string ColName { get; set; }
        public object SourceValue { get; set; }
        public string DestinationType { get; set; }

        /// <summary>One key per cell, so that a cell is counted once</summary>
        public string Key
        {
            // For row 4 and column 2 the key is "4:2"; the colon keeps row 1 column 23 ("1:23")
            // apart from row 12 column 3 ("12:3").
            get { return RowIndex.ToString() + ":" + ColIndex.ToString(); }
        }

        public override string ToString()
        {
            // For example: row 4 column Price ('abc' to Decimal); a null SourceValue shows as ''.
            return "row " + RowIndex.ToString() + " column " + ColName + " ('" + Convert.ToString(SourceValue) + "' to " + DestinationType + ")";
        }
    }

    public class ConversionException : Exception
    {
        /// <summary>
        /// Joins the text of every error with ", " after "Cannot convert ", so an empty list gives
        /// just that prefix.
        /// </summary>
        public ConversionException(List<ConversionError> errors)
            : base("Cannot convert " + String.Join(", ", errors.Select(i => i.ToString())))
        {
        }
    }
}
