/*
 * Lists the two editor kinds that the example assigns to an AsConfig's UIType.
 */
namespace AsConfigEditor
{
    public enum AsConfigEditorType
    {
        System,
        UserFriendly
    }
}
