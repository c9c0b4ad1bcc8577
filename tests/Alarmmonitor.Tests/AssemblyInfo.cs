using Xunit;

// The program keeps its settings and stores in static state: tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
