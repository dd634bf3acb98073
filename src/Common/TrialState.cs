public enum TrialState
{
    NotInitialized,
    Active,
    Expired,
    EndedByDeletion,
    NoTrialData
}
