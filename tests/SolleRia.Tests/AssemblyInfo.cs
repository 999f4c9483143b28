// Under Mono, ProtectedData makes the user's key on first use; test classes run in parallel would each make their own.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
