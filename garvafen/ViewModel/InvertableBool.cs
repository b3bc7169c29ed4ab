/*
 * A bool flag of the client control that converts to and from bool implicitly; a view binds
 * to Inverted to read it the other way round.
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

        public bool Inverted => !value;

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
