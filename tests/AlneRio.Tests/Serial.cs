using Xunit;

// The runs share the user's registry (registered test runners, options) and the install folder: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
