using Xunit;

// The tests share one database and the process-wide licence and settings, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
