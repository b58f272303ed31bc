using Xunit;

// The program keeps static state (settings, licence, stand-in devices): tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
