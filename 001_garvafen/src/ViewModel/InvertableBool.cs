/*
 * A bool flag of the client control that converts to and from bool implicitly.
 */
namespace garvafen.ViewModel
{
    public struct InvertableBool
    {
        private readonly bool value;

        public InvertableBool(bool b)
        {
            value = b;
        }

        public static implicit operator bool(InvertableBool b)
        {
            return b.value;
        }

        public static implicit operator InvertableBool(bool b)
        {
            return new InvertableBool(b);
        }
    }
}
