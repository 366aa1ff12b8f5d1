using Xunit;

// The tests share process-wide state (Diag, the machine settings the parts read, the servers' folders), so they run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
