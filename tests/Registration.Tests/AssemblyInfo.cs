// The plug-in keeps its agent and its services in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
