/*
 * Declares a layout built from columns, exposing a statement count, the column list and an int
 * array form.
 */
using System.Collections.Generic;

namespace QsortPCL.Data
{
    public interface Layout
    {
        int NumStatements
        {
            get;
        }

        List<Column> Columns
        {
            get;
        }

        void AddColumn(Column column);

        int[] ToArray();
    }
}
