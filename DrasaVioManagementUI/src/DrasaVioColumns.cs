namespace DrasaVioManagementUI
{
    /// <summary>
    /// The key list's columns in the order the form's designer adds them (a column index is cast
    /// to its member), then the "Filter by" choices that are not columns (the menu items' Tags).
    /// </summary>
    public enum DrasaVioColumns
    {
        Username,
        Domain,
        KeyID,
        KeyType,
        OtpCounter,
        LastModified,
        LastUsed,
        Created,
        None,
        All,
        Assigned,
        Unassigned
    }
}
