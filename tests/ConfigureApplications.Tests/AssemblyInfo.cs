using Xunit;

// The program keeps its services, configuration and registry state in statics, as one process does.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
