namespace Grain.State
{
    /// <summary>
    /// A grain storage provider from a grain assembly beside the program, registered as a named
    /// IGrainStorage under ProviderName.
    /// </summary>
    public interface IGrainStorageProvider
    {
        string ProviderName { get; }
    }
}
