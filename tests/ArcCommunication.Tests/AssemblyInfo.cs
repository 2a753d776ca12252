using Xunit;

// The devices scanner keeps its timer state in static fields and the stand-ins read their input
// from environment variables, so tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
