// The engine, settings and media cache keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
