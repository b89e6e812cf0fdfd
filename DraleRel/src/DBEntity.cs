/*
 * Contract for table rows: a primary key plus key values per named index.
 */
namespace DraleRel
{
    internal interface DBEntity
    {
        object[] GetIndex(string name);
        object GetPrimaryKey();
    }
}
