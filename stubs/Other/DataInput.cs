// Stand-in for the game's Data.Input namespace: ModsMenu imports it but calls none of its members,
// so it holds only this empty placeholder type.
namespace Data.Input
{
    public static partial class DataInputPlaceholder { }
}
