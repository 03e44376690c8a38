// The self-checks time playback and autosaves, and the designer tests share one WinForms thread:
// the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
