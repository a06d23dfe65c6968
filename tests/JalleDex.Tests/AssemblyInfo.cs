// Under Mono, loading the projects' types from several test threads at once fails; the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
