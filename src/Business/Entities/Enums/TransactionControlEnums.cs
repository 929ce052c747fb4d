namespace GALREVAN.OrderService.Entities.Enums
{
    public enum TransactionControlPeriodStatusEnum
    {
        New,
        Imported,
        Reconciled,
        Mismatched
    }

    /// <summary>
    /// The outcome of a reconcile for a payment, or for a row of the partner's file.
    /// </summary>
    public enum TransactionControlResultEnum
    {
        Matched,
        AmountMismatch,
        NotInFile,
        UnknownCode
    }
}
