namespace XL5Dash {
    /// <summary>
    /// XL5Dash API Request ids
    /// </summary>
    public enum RequestIds {
        /// <summary>
        /// Explicit ids, not sequential; declaration order carries no meaning.
        /// </summary>
        GetStatus = 1090,
        QueryResults = 1107,
        BatchProcessingRequest = 1098,
        CancelBatchRequest = 1102,
        SyncResponse = 1112
    }
}
