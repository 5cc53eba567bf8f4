// The game keeps its state in statics (save store, settings, the host's world): tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
