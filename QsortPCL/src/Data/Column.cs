/*
 * Holds a column's numeric Id, its Items count and a Colour string as settable properties. The
 * parameterless constructor leaves Items at 0 and Colour null.
 */
namespace QsortPCL.Data
{
    public class Column
    {
        #region properties
        public int Id { get; set; }
        public int Items { get; set; }
        public string Colour { get; set; }
        #endregion

        #region constructors
        public Column()
        {
        }

        public Column(int id, int items, string colour)
        {
            Id = id;
            Items = items;
            Colour = colour;
        }
        #endregion
    }
}
