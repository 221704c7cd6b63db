namespace YooKassa.Sdk.Interfaces
{
    /// <summary>Turns one kind of scanned payload into a payment token.</summary>
    public interface IStringTransformer
    {
        bool CanProcess(string input);
        object Convert(string input);
        string Revert(object value);
    }
}
