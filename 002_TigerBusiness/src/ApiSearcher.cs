/*
 * Pairs a database file path with a search condition of any type.
 */
namespace Tiger.Business
{
    public class ApiSearcher<T>
    {
        public string DbFilePath
        {
            get;
            set;
        }

        public T Condition
        {
            get;
            set;
        }
    }
}
