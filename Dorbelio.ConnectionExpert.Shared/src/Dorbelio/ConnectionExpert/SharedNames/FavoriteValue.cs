// Favourite setting of an instrument as the shared store keeps it (its name is the stored text); used by
// SharedUtilities and SQLitePersistedDataAccess.
namespace Dorbelio.ConnectionExpert.SharedNames
{
    public enum FavoriteValue
    {
        NotSet,
        On,
        Off,
    }
}
