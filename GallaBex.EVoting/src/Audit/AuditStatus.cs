namespace GallaBex.EVoting.Audit
{
    /// <summary>
    /// 検証レポートの 1 チェックの結果。
    /// </summary>
    public enum AuditStatus
    {
        /// <summary>
        /// Member 0, so an unset AuditStatus reads as Passed.
        /// </summary>
        Passed,
        Failed,
        Warning,
        Skipped,
    }
}
