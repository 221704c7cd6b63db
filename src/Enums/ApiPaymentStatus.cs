namespace YooKassa.Sdk.Enums
{
    /// <summary>
    /// A payment session's status as the API reports it. It travels as its number: ExternalFinished and
    /// ExternalCancelled are the POS-side names of Success and Cancelled.
    /// </summary>
    public enum ApiPaymentStatus
    {
        InProcess,
        Paid,
        Success,
        Failure,
        Cancelled,
        ExternalFinished = Success,
        ExternalCancelled = Cancelled,
    }
}
