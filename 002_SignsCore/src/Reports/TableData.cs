namespace Signs.Core.Reports;
using System.Collections.Generic;

/// <summary>
/// Content model for the drawn completion reports: a titled table with header rows,
/// data rows and column widths.
/// </summary>
public sealed class TableData
{
    public string Title;
    public string Subtitle;
    public List<string[]> Header = new List<string[]>(); // header rows, one or more
    public List<Row> Rows = new List<Row>();
    /// <summary>
    /// Nothing here checks the Widths length against the cell counts of header or data rows.
    /// </summary>
    public double[] Widths;

    public sealed class Row
    {
        /// <summary>
        /// The flags below are independent, so a row may set several at once.
        /// </summary>
        public string[] Cells;
        public bool Total;
        public bool Bold;
        public bool Italic;
        public bool Section;
    }
}
