// The stand-in engine is one static world: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
