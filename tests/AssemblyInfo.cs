using Xunit;

// The stand-in host and services keep static state; tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
