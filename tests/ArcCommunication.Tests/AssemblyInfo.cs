using Xunit;

// The stand-ins read their input from environment variables and shared simulations, so tests run
// one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
