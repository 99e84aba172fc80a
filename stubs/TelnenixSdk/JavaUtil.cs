// Stand-in for the ikvm runtime's java.util collections, with only the members the wrapper calls.
namespace java.util
{
    public interface List
    {
        int size();
        object get(int index);
        bool add(object item);
    }

    public class ArrayList : List
    {
        private readonly System.Collections.Generic.List<object> items = new System.Collections.Generic.List<object>();

        public int size()
        {
            return items.Count;
        }

        public object get(int index)
        {
            return items[index];
        }

        public bool add(object item)
        {
            items.Add(item);
            return true;
        }
    }
}
