// The host's state (active document, loaded plug-in) is global, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
