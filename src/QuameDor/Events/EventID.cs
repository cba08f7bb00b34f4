/*
 * Identifiers run from 1 to 6, so default(EventID), which is 0, matches no member.
 */
namespace QuameDor.Events;

public enum EventID
{
    POLICY_EVENT = 1,
    POLICY_REQUEST_EVENT = 2,
    FILE_EXCLUDED_EVENT = 3,
    POLICY_ACTIVE_EVENT = 4,
    ACTION_REQUEST_EVENT = 5,
    LOG_COLLECTION_UPLOADED_EVENT = 6,
}
