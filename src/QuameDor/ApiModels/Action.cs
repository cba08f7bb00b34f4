/*
 * Action values are explicit numbers, and 2 is left unassigned between UPLOAD and
 * NO_ACTION_ALREADY_EXISTS.
 */
namespace QuameDor.ApiModels
{
    public enum Action
    {
        UNKNOWN_ACTION = 0,
        UPLOAD = 1,
        NO_ACTION_ALREADY_EXISTS = 3,
        NO_ACTION_EXCLUDED_BY_FILTER = 4,
    }
}
