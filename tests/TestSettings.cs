using Xunit;

// The tests share process-wide state (environment variables such as the Zeroconf stand-in's folder, static managers):
// they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
