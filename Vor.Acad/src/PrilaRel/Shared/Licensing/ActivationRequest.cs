namespace PrilaRel.Shared.Licensing
{
    /// <summary>What the licence server is asked; a trial request leaves Key empty.</summary>
    internal sealed class ActivationRequest
    {
        public string? Product { get; set; }
        public string? Key { get; set; }
        public string? Machine { get; set; }
        public string? ClientVersion { get; set; }
    }
}
