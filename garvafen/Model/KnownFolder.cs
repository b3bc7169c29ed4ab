/*
 * Picks one of six user folders by name, numbered 0 to 5 in declaration order.
 */
namespace garvafen.Model
{
    public enum KnownFolder : int
    {
        /*  0 */        Contacts,
        /*  1 */        Downloads,
        /*  2 */        Favorites,
        /*  3 */        Links,
        /*  4 */        SavedGames,
        /*  5 */        SavedSearches
    }
}
